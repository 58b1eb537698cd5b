/*
 * Adds guest-fillable tip and signature rows to a bill that has already been rendered, driven by
 * the "tipLine" and "signature" blocks of the applied print settings. Apply finds the anchor,
 * which is the last text line that equals or ends with the not-fiscal text. If there is no anchor,
 * or both blocks are off, the document comes back unchanged. The signature is written inside the
 * anchor's own text, ahead of the trailing footer lines that FooterCount counts. The tip rows go
 * in as separate lines after the nearest earlier line that is not a feed, QR or image.
 */
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money.Paper;

/// <summary>Guest-fillable rows appended to a rendered bill (the backend "fill" blocks: tipLine/signature).</summary>
public static class BillFillPaper
{
    public const string Blank = "____________";

    public static (bool Tip, bool Signature) Blocks(PrintDocApplied? ap)
        => ap == null ? (false, false) : (ap.Block("tipLine", false), ap.Block("signature", false));

    /// <summary>Brand footer line count for a channel — where the signature goes: after the rendered bill, before the footer.</summary>
    public static int FooterCount(ReceiptBranding branding, string? channel, PrintDocApplied? ap)
    {
        var brand = (ap?.Branding(branding) ?? branding).LinesFor(channel);
        return (ap?.Brand(brand) ?? brand).Footer.Count;
    }

    public static PrintDocument Apply(PrintDocument doc, PrintDocApplied? ap, string notFiscal, int footerCount, string? lang)
    {
        var (tip, sig) = Blocks(ap);
        if (!tip && !sig) return doc;
        var l = PaperTexts.For(PaperTexts.Guest, lang);
        var lines = doc.Lines.ToList();
        var xl = ap?.FontSize == "xl";
        var width = doc.Width ?? 42;
        // A line with a null Type counts as text, and the unwrapped text is preferred so that
        // wrapping cannot hide the match.
        var after = lines.FindLastIndex(x => (x.Type ?? "text") is "text" && (x.Unwrapped ?? x.Text) is { } t
            && (t == notFiscal || t.EndsWith("\n" + notFiscal, StringComparison.Ordinal)));
        if (after < 0) return doc;

        // With the xl font, the label and blank are laid out as one double-height text row at half
        // width instead of a two-column row.
        PrintLine Row(string label, string? font) => !xl ? new PrintLine("cols", Left: label, Right: Blank) { Font = font }
            : new PrintLine(Text: PrintDocPaper.HalfWidthRows(label, Blank, width)) { Height = 2 };

        if (sig)
        {
            var pl = lines[after];
            var t = (pl.Unwrapped ?? pl.Text).Split('\n').ToList();
            // With 6 lines and footerCount 2, at = 6 - 1 - 2 = 3, so the blank and signature lines
            // land before the last three lines. The clamp keeps at inside the list when
            // footerCount is larger than the line count.
            var at = Math.Clamp(t.Count - 1 - Math.Max(0, footerCount), 0, t.Count - 1);
            t.InsertRange(at, ["", $"{l["signature"]}: ________________"]);
            var joined = string.Join("\n", t);
            // Text that was wrapped is rewrapped to half the width, never below 8 columns, and the
            // new unwrapped text is kept for later matching.
            lines[after] = pl.Unwrapped == null
                ? pl with { Text = joined }
                : pl with { Text = PrintDocPaper.WrapPrintText(joined, Math.Max(8, width / 2)), Unwrapped = joined };
        }
        if (tip)
        {
            var at = after - 1;
            while (at >= 0 && lines[at].Type is "feed" or "qr" or "image") at--;
            if (at >= 0)
            {
                var font = lines[at].Font;
                // The tip rows take the font of the line they follow, so they match the
                // surrounding bill.
                lines.InsertRange(at + 1, [Row(l["tipLine"], font), Row(l["tipTotal"], font)]);
            }
        }
        return doc with { Lines = lines };
    }
}
