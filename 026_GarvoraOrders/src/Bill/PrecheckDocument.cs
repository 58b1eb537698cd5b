/*
 * Builds the guest pre-check as a flat list of print lines at a fixed width. `GuestPaper.Precheck`
 * gathers the parts first: optional applied overrides, a tip suggestion block, the expanded footer
 * code and the channel branding. It then passes them to `PrecheckDocument.Build`. Build emits them
 * in this order: logo, location name, header text, item rows, totals, an optional pay-now QR, the
 * footer text, an optional footer code and an optional bill code. When overrides are given, the
 * finished document is decorated once more.
 */
using System.Globalization;
using Garvora.Orders.Logic;

namespace Garvora.Orders.Bill;

public static class PrecheckDocument
{
    public const int DefaultWidth = 42;

    /// <summary>
    /// Zero-decimal currencies print whole numbers and others print two places, so 1250.0 gives
    /// "1250" and 12.5 gives "12.50", always with invariant culture.
    /// </summary>
    internal static string PaperAmount(double n, string currency) => n.ToString(BillMoney.IsZeroDecimal(currency) ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the prefix for an item row. Weighed items give "0.250 kg", a count of 3 gives "3"
    /// and 2.5 gives "2.5". Any quantity of 1 or less that is not weighed gets null, so no prefix
    /// is printed.
    /// </summary>
    internal static string? PaperQty(BillLine l)
    {
        if (l.SoldByWeight) return l.Quantity.ToString("0.000", CultureInfo.InvariantCulture) + " kg";
        if (l.Quantity > 1)
        {
            if (l.Quantity % 1 != 0) return l.Quantity.ToString(CultureInfo.InvariantCulture);
            return ((long)l.Quantity).ToString(CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>
    /// Gives, for example, "Latte (oat) · no sugar"; options and note are each left out when null.
    /// </summary>
    internal static string LineName(BillLine l) => (l.Options is not null ? l.Name + " (" + l.Options + ")" : l.Name) + (l.Note is null ? "" : " · " + l.Note);

    public static PrintDocument Build(BillData bill, PrecheckText s, string dateText,
        ReceiptBrandingLines? brand = null, BillCodeLine? billCode = null, bool mergeLines = false,
        bool bigTotal = false, ReceiptFooterCodeLine? footerCode = null,
        PrecheckTipBlock? tips = null, PayQrLine? payQr = null)
    {
        // With no branding, the document has no logo, no header lines and no footer lines.
        brand ??= ReceiptBrandingLines.None;

        // Branding header lines come before the paper title, and all header parts are joined with
        // newlines into one centered print line.
        var head = new List<string>(brand.Header) { s.PaperTitle };
        if (bill.Header.OrderNumber is { } n) head.Add($"{s.OrderLabel} #{n}");
        if (!string.IsNullOrWhiteSpace(bill.Header.TableName)) head.Add(s.TableLabel + ": " + bill.Header.TableName);
        head.Add(s.PaperDate + ": " + dateText);

        var lines = new List<PrintLine>();
        if (brand.Logo is { } lg) lines.Add(new PrintLine("image", null, "center", false, null, null, null, lg));
        lines.AddRange(new[]
        {
            new PrintLine(null, bill.Header.LocationName, "center", true, 2),
            new PrintLine(null, string.Join("\n", head), "center"),
            new PrintLine("rule"),
        });

        // Merging is delegated to `PrecheckTips.MergeLines`; otherwise the bill lines print as
        // given.
        foreach (var raw in mergeLines ? PrecheckTips.MergeLines(bill.Lines) : bill.Lines)
        {
            var qty = PaperQty(raw);
            // Weighed items read "0.250 kg Cheese" and counted ones read "3× Latte".
            var name = qty is null ? LineName(raw) : raw.SoldByWeight ? qty + " " + LineName(raw) : qty + "× " + LineName(raw);
            lines.Add(new PrintLine("cols", null, null, false, null, name, PaperAmount(raw.LineTotal, bill.Currency)));
            // A non-blank second line prints below the item, indented by two spaces.
            if (!string.IsNullOrWhiteSpace(raw.Second))
                lines.Add(new PrintLine(null, "  " + raw.Second));
        }

        // Trimming drops the trailing space when the currency symbol is empty.
        string fmt(double n) => (PaperAmount(n, bill.Currency) + " " + BillMoney.Symbol(bill.Currency)).Trim();
        lines.Add(new PrintLine("rule"));
        lines.Add(new PrintLine("cols", null, null, false, null, s.Subtotal, fmt(bill.Subtotal)));
        // Each adjustment row appears only when its amount is above zero, and discount is shown
        // with a leading minus.
        if (bill.Discount > 0) lines.Add(new PrintLine("cols", null, null, false, null, s.Discount, "-" + fmt(bill.Discount)));
        if (bill.ServiceFee > 0) lines.Add(new PrintLine("cols", null, null, false, null, s.ServiceFee, fmt(bill.ServiceFee)));
        // Falls back to "Sales tax" when the bill carries no tax caption.
        if (bill.Tax > 0) lines.Add(new PrintLine("cols", null, null, false, null, bill.TaxCaption ?? "Sales tax", fmt(bill.Tax)));
        if (bill.DeliveryFee > 0) lines.Add(new PrintLine("cols", null, null, false, null, s.DeliveryFee, fmt(bill.DeliveryFee)));
        if (bill.Packaging > 0) lines.Add(new PrintLine("cols", null, null, false, null, bill.PackagingCaption(s.PackagingFee), fmt(bill.Packaging)));
        if (bill.Tip > 0) lines.Add(new PrintLine("cols", null, null, false, null, s.Tip, fmt(bill.Tip)));
        // With `bigTotal` the total becomes one centered, bold, size-2 text instead of a
        // label/amount column row.
        lines.Add(!bigTotal
            ? new PrintLine("cols", null, null, true, null, s.Total, fmt(bill.Total))
            : new PrintLine(null, s.Total + " " + fmt(bill.Total), "center", true, 2));

        // pay-now QR
        if (payQr is { } pq && !string.IsNullOrWhiteSpace(pq.Url))
        {
            // A one-line feed separates the QR from the totals; the QR is drawn at size 6.
            lines.Add(new PrintLine("feed", null, null, false, null, null, null, null, null, null, 1));
            lines.Add(new PrintLine("qr", null, "center", false, null, null, null, null, pq.Url, 6));
        }

        var footer = new List<string>();
        // Suggestions print only when there are items and a title and the bill has no tip yet;
        // `!(Tip > 0)` also holds for a NaN tip.
        if (tips is not null && tips.Items.Count > 0 && !string.IsNullOrWhiteSpace(tips.Title) && !(bill.Tip > 0))
        {
            footer.Add(tips.Title);
            footer.AddRange(tips.Items.Select(it => $"{PrecheckTips.PctText(it.Pct)}% — {fmt(it.Tip)} · {tips.WithTip} {fmt(it.Total)}"));
        }

        // Same condition as the QR block above, so the caption appears only when the QR was
        // printed.
        if (payQr is { } qText && !string.IsNullOrWhiteSpace(qText.Url)) footer.Add(qText.Caption);
        footer.AddRange(brand.Footer);
        // The not-fiscal notice always closes the footer text, after the branding footer.
        footer.Add(s.PaperNotFiscal);
        lines.Add(new PrintLine(null, string.Join("\n", footer), "center"));

        // optional footer code
        if (footerCode is { } fd && !string.IsNullOrWhiteSpace(fd.Data))
        {
            lines.Add(new PrintLine("feed", null, null, false, null, null, null, null, null, null, 1));
            // Only the kind "code128" prints a barcode; any other kind prints a size-5 QR.
            lines.Add(fd.Kind == "code128"
                ? new PrintLine("barcode", null, "center", false, null, null, null, null, fd.Data)
                : new PrintLine("qr", null, "center", false, null, null, null, null, fd.Data, 5));
            if (!string.IsNullOrWhiteSpace(fd.Caption))
                lines.Add(new PrintLine(null, fd.Caption, "center"));
        }

        // The bill code is the last element, drawn as a smaller size-4 QR.
        if (billCode is { } bd && !string.IsNullOrWhiteSpace(bd.Data))
        {
            lines.Add(new PrintLine("feed", null, null, false, null, null, null, null, null, null, 1));
            lines.Add(new PrintLine("qr", null, "center", false, null, null, null, null, bd.Data, 4));
            if (!string.IsNullOrWhiteSpace(bd.Caption))
                lines.Add(new PrintLine(null, bd.Caption, "center"));
        }

        return new PrintDocument(DefaultWidth, lines, true, false);
    }

}

/// <summary>Guest-facing pre-check paper.</summary>
public static class GuestPaper
{
    /// <summary>Build the pre-check for one channel: the branding, a tip suggestion block when the
    /// bill carries no tip yet, and an optional footer code.</summary>
    public static PrintDocument Precheck(BillData bill, PrecheckText paper, string dateText,
        ReceiptBranding branding, string channel, ReceiptLang.Langs langs,
        BillCodeLine? billCode = null, string? locationId = null,
        IReadOnlyList<double>? tipPresets = null, PayQrLine? payQr = null,
        bool tipsAllowed = true, PrintDocApplied? ap = null)
    {
        // Applied overrides may replace the branding and can drop the bill code or pay QR; both
        // blocks default to shown.
        if (ap is not null)
        {
            branding = ap.Branding(branding);
            if (!ap.Block("billCode", true)) billCode = null;
            if (!ap.Block("payQr", true)) payQr = null;
        }
        PrecheckTipBlock? tips = null;
        // A tip block needs tips allowed, branding tip suggestions turned on and no tip on the
        // bill.
        if (tipsAllowed && branding.TipSuggestions && !(bill.Tip > 0))
        {
            // A null or empty preset list falls back to `PrecheckTips.PresetFallback`.
            var presets = tipPresets is { Count: > 0 } ? tipPresets : PrecheckTips.PresetFallback;
            var primary = PrecheckTips.Text(langs.Primary);
            // Only the title is stacked in both languages; the "with tip" wording uses the primary
            // language.
            tips = new PrecheckTipBlock(
                ReceiptLang.DualBlock(primary.Title, langs.Second is { } s ? PrecheckTips.Text(s).Title : null),
                primary.WithTip,
                PrecheckTips.SuggestedTipLines(bill.Subtotal, bill.Total, presets));
        }
        // Expands the branding footer code for the "precheck" context with order number, total,
        // table and location values.
        var c = ReceiptFooterCodes.Expand(branding.FooterCode, "precheck", new ReceiptFooterCodeVars(
            bill.Header.OrderNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            null, bill.Total, bill.Header.TableName, locationId,
            bill.Header.LocationName, null));
        var channelBrand = branding.LinesFor(channel);
        // Disallowing tips also suppresses the pay-now QR.
        var doc = PrecheckDocument.Build(bill, paper, dateText, ap?.Brand(channelBrand) ?? channelBrand,
            billCode, branding.MergeLines, branding.BigTotal, c, tips, tipsAllowed ? payQr : null);
        // Decoration runs only when overrides exist and receives the same order values used for
        // the footer code.
        return ap is null ? doc : PrintDocPaper.Decorate(doc, ap, false, new PrintCodeVars(
            bill.Header.OrderNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            null, bill.Total, bill.Header.TableName, locationId,
            bill.Header.LocationName, null));
    }

    /// <summary>The pay-now QR caption, stacked in both receipt languages when a second one is set.</summary>
    public static string PayQrCaption(ReceiptLang.Langs langs)
    {
        // The second-language caption is added only when a second language is set.
        var primary = PrecheckTips.PayQrCaption(langs.Primary);
        return ReceiptLang.DualBlock(primary, langs.Second is { } s ? PrecheckTips.PayQrCaption(s) : null);
    }
}
