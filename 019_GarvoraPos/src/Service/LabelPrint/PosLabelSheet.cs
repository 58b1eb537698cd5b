/*
 * Turns LabelData into printable labels in two forms: HTML pages with inline SVG barcodes and QR
 * codes, and an ESC/POS PrintDocument for thermal printers. Blocks and RenderLabelHtml apply the
 * same field switches from PosLabelSettings.Fields in the same order, one as typed blocks and one
 * as HTML. SheetHtml wraps each RenderLabelHtml fragment in a box, adds the CSS from LabelCss and
 * PriceTagCss, and picks a grid or a one-label-per-page layout from Output. ThermalDocument keeps
 * only printable ASCII text. Expand repeats labels by quantity, and OpId builds a fixed id per
 * batch and index.
 */
using System.Globalization;
using System.Text;
using Garvora.Orders.Bill;
using Garvora.Print.Label;
using Garvora.Print.Render;
using Garvora.Print.Spec;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>One renderable block of the HTML label (port of <c>blocksFor</c>/<c>renderLabelHtml</c>).</summary>
/// <param name="Kind">Semantic type of the block.</param>
/// <param name="Text">Visible text (store / promo / name / meta / price / unit price / barcode string / footer line).</param>
/// <param name="FontMm">Nominal font size in mm (post-<c>FontScale</c>).</param>
public sealed record LabelBlock(
    LabelBlockKind Kind, string Text, double FontMm,
    bool Bold = false, string? Old = null, string? Per = null, bool Mark = false, bool Hri = false);

/// <summary>Port of <c>engine-label-sheet.js</c> — dual engine: HTML sheets (A4/55×40) AND ESC/POS
/// thermal labels.</summary>
public static class PosLabelSheet
{
    /// <summary>
    /// Each read calls LabelLayoutSpec.Bundled() again, so the methods below read it once into a
    /// local and use that.
    /// </summary>
    private static LabelLayoutSpec Spec => LabelLayoutSpec.Bundled();

    // ───────── shared escaping / template engine (mirrors core print.ts) ─────────

    private static string Esc(string s) => s
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// Gives at most two decimals and drops trailing zeros, with '.' as the separator for CSS: 55
    /// gives "55", 2.5 gives "2.5", 1.234 gives "1.23".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Scales first and then always prints two decimals: base 2.6 with scale 1.5 gives 3.9, written
    /// "3.90".
    /// </summary>
    private static string Mm(double baseMm, double scale) =>
        (baseMm * scale).ToString("F2", CultureInfo.InvariantCulture);

    // ───────── blocks ─────────

    /// <summary>The fixed drawing order of a label's content, the same order that
    /// [<see cref="RenderLabelHtml"/>] uses.</summary>
    public static IReadOnlyList<LabelBlock> Blocks(LabelData d, PosLabelSettings settings)
    {
        var f = settings.Fields;
        var k = settings.FontScale;
        var spec = Spec;
        var b = new List<LabelBlock>();
        // The store line has no field switch and appears whenever Store is set.
        if (d.Store is not null)
            b.Add(new LabelBlock(LabelBlockKind.Store, d.Store, 2.0 * k));

        // A discount banner above the price.
        if (f.Price && d.Price is not null && d.PromoText is { } promoText)
            b.Add(new LabelBlock(LabelBlockKind.Promo, promoText, 2.6 * k, Bold: true));

        // A name needs both the Name switch and a non-empty value.
        if (f.Name && d.Name.Length > 0)
            b.Add(new LabelBlock(LabelBlockKind.Name, d.Name, spec.Name.FontMm * k, Bold: spec.Name.Bold));
        // Joins the enabled category and storage values with " · " and drops null or empty ones:
        // category "Dairy" with storage off gives "Dairy", and with both set it gives "Dairy ·
        // Chilled".
        string meta = string.Join(" · ", new[] { f.Category ? d.Category : null, f.Storage ? d.Storage : null }
            .Where(x => !string.IsNullOrEmpty(x)));
        if (meta.Length > 0)
            b.Add(new LabelBlock(LabelBlockKind.Meta, meta, spec.Meta.FontMm * k));
        if (f.Price && d.Price is { } price)
        {
            // The price block carries the old price, the per-unit suffix and the mark, so one
            // renderer can draw them as a single price row.
            b.Add(new LabelBlock(LabelBlockKind.Price, price, spec.Price.FontMm * k,
                Bold: true, Old: d.OldPrice, Per: d.PricePer, Mark: d.PriceMark));
            // A unit price is added only inside the price branch, so it is hidden whenever the
            // price is.
            if (d.UnitPrice is { } unitPrice)
                b.Add(new LabelBlock(LabelBlockKind.UnitPrice, unitPrice, 2.2 * k));
        }
        if (f.Barcode && d.BarcodeValue is not null)
        {
            // Barcodes.Linear checks that the value encodes in the chosen symbology. If it does
            // not, the raw value is shown as text, but only when BarcodeText is on. Hri carries
            // that same switch.
            if (Barcodes.Linear(d.BarcodeValue, settings.Symbology) is not null)
                b.Add(new LabelBlock(LabelBlockKind.Barcode, d.BarcodeValue, spec.Barcode.HriFontMm * k, Hri: f.BarcodeText));
            else if (f.BarcodeText)
                b.Add(new LabelBlock(LabelBlockKind.BarcodeText, d.BarcodeValue, spec.Barcode.HriFontMm * k));
        }

        // For a QR block, FontMm holds the scaled QR height, not a font size.
        if (f.Qr && d.QrValue is { } qr && Barcodes.Qr(qr) is not null)
            b.Add(new LabelBlock(LabelBlockKind.Qr, qr, spec.Qr.HeightMm * k));
        string foot = Foot(d, f);
        if (foot.Length > 0)
            b.Add(new LabelBlock(LabelBlockKind.Foot, foot, spec.Foot.FontMm * k));
        return b;
    }

    /// <summary>
    /// Joins the enabled footer parts with two spaces. Expiry gets an hourglass prefix, and empty
    /// or disabled parts are dropped, so Unit "kg" plus a packed date, with everything else off,
    /// gives "kg" + two spaces + the date.
    /// </summary>
    private static string Foot(LabelData d, LabelFields f) =>
        string.Join("  ", new[]
        {
            f.Unit ? d.Unit : null,
            f.Expiry ? d.Expiry is { } ex ? "⌛ " + ex : null : null,
            f.PackedDate ? d.PackedDate : null,
            f.Supplier ? d.Supplier : null,
        }.Where(x => !string.IsNullOrEmpty(x)));

    // ───────── barcode/QR → inline SVG (for the HTML sheet engine) ─────────

    /// <summary>Inline SVG of the linear barcode, or null if <paramref name="value"/> is malformed.</summary>
    public static string? BarcodeSvg(string value, Symbology symbology, bool hri)
    {
        // Returns null whenever Linear rejects the value. RenderLabelHtml uses that null to fall
        // back to text.
        var code = Barcodes.Linear(value, symbology);
        if (code is null)
            return null;
        // Each module is 2 px wide, with a 10 px quiet zone on each side: 95 modules give 95*2 +
        // 20 = 210 px.
        int width = code.Width * 2 + 20;
        // Bars are 40 px tall. The readable line adds a 17 px band, for a total height of 57.
        int textHeight = hri ? 17 : 0;
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{40 + textHeight}\" viewBox=\"0 0 {width} {40 + textHeight}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect width=\"{width}\" height=\"{40 + textHeight}\" fill=\"#fff\"/>");
        // Neighbouring dark modules are merged into one rect. Modules 1,1,0,1 give a rect at x=10
        // with width 4, then one at x=16 with width 2.
        for (int x = 0; x < code.Modules.Length; x++)
        {
            if (!code.Modules[x])
                continue;
            int run = 1;
            while (x + run < code.Modules.Length && code.Modules[x + run])
                run++;
            sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{10 + x * 2}\" y=\"0\" width=\"{run * 2}\" height=\"{40}\"/>");
            // Moves x to the last module of the run, and the loop's x++ then steps past it, so no
            // module is drawn twice.
            x += run - 1;
        }
        // The text is centred at width/2 using integer division. Baseline 54 keeps it inside the
        // 57 px box.
        if (hri)
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{width / 2}\" y=\"{54}\" font-family=\"monospace\" font-size=\"13\" text-anchor=\"middle\">{Esc(value)}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Inline SVG of the QR code, or null on encode failure.</summary>
    public static string? QrSvg(string value)
    {
        // Returns null when Barcodes.Qr cannot encode the value.
        var matrix = Barcodes.Qr(value);
        if (matrix is null)
            return null;
        // Adds one module of white border on each side, so every dark cell is drawn shifted by
        // one.
        int size = matrix.Size + 2;
        var sb = new StringBuilder();
        // Only a viewBox is set, so the drawn size comes from CSS (.lbl-qr svg sets the height).
        // crispEdges keeps the unit squares from blurring together.
        sb.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {size} {size}\" shape-rendering=\"crispEdges\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect width=\"{size}\" height=\"{size}\" fill=\"#fff\"/><path d=\"");
        for (int y = 0; y < matrix.Size; y++)
        {
            for (int x = 0; x < matrix.Size; x++)
            {
                // Every dark cell becomes one 1×1 square subpath inside a single path element.
                if (matrix[x, y])
                    sb.Append(CultureInfo.InvariantCulture, $"M{x + 1} {y + 1}h1v1h-1z");
            }
        }
        sb.Append("\"/></svg>");
        return sb.ToString();
    }

    // ───────── CSS ─────────

    public static string LabelCss(PosLabelSettings s)
    {
        // Only font sizes are multiplied by FontScale, through Mm. Padding, margins, line heights
        // and the box size come from the spec or the settings unscaled.
        double k = s.FontScale;
        var spec = Spec;
        // The box is exactly WidthMm × HeightMm with overflow hidden, so content that does not fit
        // is clipped, and flex column layout stacks the blocks centred.
        return $$"""

            .inv-label-scope { color:#000; }
            .inv-label-box {
              width:{{F(s.WidthMm)}}mm; height:{{F(s.HeightMm)}}mm;
              box-sizing:border-box; padding:{{F(spec.PaddingMm)}}mm; overflow:hidden;
              display:flex; flex-direction:column; align-items:center; justify-content:center;
              text-align:center; font-family:Arial, sans-serif; background:#fff;
            }
            .inv-label-scope .lbl-name { font-weight:700; font-size:{{Mm(spec.Name.FontMm,k)}}mm; line-height:{{F(spec.Name.LineHeight)}}; max-height:{{F(spec.Name.MaxHeightMm)}}mm; overflow:hidden; }
            .inv-label-scope .lbl-meta { font-size:{{Mm(spec.Meta.FontMm,k)}}mm; color:#444; }
            .inv-label-scope .lbl-price { font-weight:800; font-size:{{Mm(spec.Price.FontMm,k)}}mm; line-height:{{F(spec.Price.LineHeight)}}; margin:{{F(spec.Price.MarginMm)}}mm 0; }
            .inv-label-scope .lbl-price-mark { font-size:{{Mm(spec.Price.MarkFontMm,k)}}mm; vertical-align:super; margin-left:0.3mm; }
            .inv-label-scope .lbl-code svg { max-width:100%; height:auto; display:block; margin:{{F(spec.Barcode.MarginMm)}}mm auto; }
            .inv-label-scope .lbl-qr svg { height:{{Mm(spec.Qr.HeightMm,k)}}mm; width:auto; display:block; margin:{{F(spec.Qr.MarginMm)}}mm auto; }
            .inv-label-scope .lbl-bctext { font-family:monospace; font-size:{{Mm(spec.Barcode.HriFontMm,k)}}mm; }
            .inv-label-scope .lbl-foot { font-size:{{Mm(spec.Foot.FontMm,k)}}mm; color:#333; margin-top:{{F(spec.Foot.MarginTopMm)}}mm; }

            """;
    }

    public static string PriceTagCss(PosLabelSettings s)
    {
        // The base sizes 2.0, 2.6 and 2.2 match the hard-coded sizes Blocks gives the store, promo
        // and unit price blocks.
        double k = s.FontScale;
        // Cut lines apply only to sheet output with CutLines on. A CSS outline takes no layout
        // space, so the label size stays the same.
        string cut = s.PriceTag.CutLines && s.Output == LabelOutput.Sheet
            ? "\n.sheet .inv-label-box { outline:0.2mm dashed #9ca3af; outline-offset:0; }" : "";
        return $$"""

            .inv-label-scope .lbl-store { font-size:{{Mm(2.0,k)}}mm; color:#555; text-transform:uppercase; letter-spacing:0.2mm; }
            .inv-label-scope .lbl-promo { font-weight:800; font-size:{{Mm(2.6,k)}}mm; color:#fff; background:#dc2626; padding:0.3mm 1.5mm; border-radius:0.8mm; margin-bottom:0.4mm; }
            .inv-label-scope .lbl-prices { display:flex; align-items:baseline; justify-content:center; gap:1.5mm; flex-wrap:wrap; }
            .inv-label-scope .lbl-old { font-size:{{Mm(3.4,k)}}mm; color:#555; text-decoration:line-through; }
            .inv-label-scope .lbl-per { font-size:{{Mm(2.4,k)}}mm; font-weight:600; }
            .inv-label-scope .lbl-unitprice { font-size:{{Mm(2.2,k)}}mm; color:#333; }{{cut}}

            """;
    }

    // ───────── HTML label render (blocks → html; port of renderLabelHtml) ─────────

    public static string RenderLabelHtml(LabelData d, PosLabelSettings settings)
    {
        // Must keep the same conditions and order as Blocks, so that the block list and the
        // printed HTML agree.
        var f = settings.Fields;
        var b = new List<string>();
        if (d.Store is not null)
            b.Add("<div class=\"lbl-store\">" + Esc(d.Store) + "</div>");
        // The promo banner needs a price to be shown, the same as in Blocks.
        if (f.Price && d.Price is not null && d.PromoText is { } promoText)
            b.Add("<div class=\"lbl-promo\">" + Esc(promoText) + "</div>");
        if (f.Name && d.Name.Length > 0)
            b.Add("<div class=\"lbl-name\">" + Esc(d.Name) + "</div>");
        string meta = string.Join(" · ", new[] { f.Category ? d.Category : null, f.Storage ? d.Storage : null }
            .Where(x => !string.IsNullOrEmpty(x)).Select(x => Esc(x!)));
        if (meta.Length > 0)
            b.Add("<div class=\"lbl-meta\">" + meta + "</div>");
        if (f.Price && d.Price is { } price)
        {
            // The mark is drawn as a superscript asterisk and the per-unit suffix follows after a
            // space. All text parts are escaped.
            string priceHtml = $"<div class=\"lbl-price\">{Esc(price)}"
                + (d.PriceMark ? "<span class=\"lbl-price-mark\">*</span>" : "")
                + (d.PricePer is not null ? " <span class=\"lbl-per\">" + Esc(d.PricePer) + "</span>" : "")
                + "</div>";
            // With an old price, both prices go in a flex row, the struck-through old price first.
            b.Add(d.OldPrice is { } old
                ? $"<div class=\"lbl-prices\"><span class=\"lbl-old\">{Esc(old)}</span>{priceHtml}</div>"
                : priceHtml);
            if (d.UnitPrice is { } unitPrice)
                b.Add("<div class=\"lbl-unitprice\">" + Esc(unitPrice) + "</div>");
        }
        if (f.Barcode && d.BarcodeValue is not null)
        {
            // `f.BarcodeText` decides whether the number is drawn under the bars.
            string? svg = BarcodeSvg(d.BarcodeValue, settings.Symbology, hri: f.BarcodeText);
            // The SVG is inserted unescaped. The barcode SVG escapes its own readable text, and
            // the QR SVG holds only numbers.
            if (svg is not null)
                b.Add("<div class=\"lbl-code\">" + svg + "</div>");
            else if (f.BarcodeText)
                b.Add("<div class=\"lbl-bctext\">" + Esc(d.BarcodeValue) + "</div>");
        }

        // If the QR value fails to encode, nothing is added, even as text.
        if (f.Qr && d.QrValue is { } qr)
        {
            var svg = QrSvg(qr);
            if (svg is not null) b.Add("<div class=\"lbl-qr\">" + svg + "</div>");
        }

        string footer = string.Join("  ", new[]
        {
            f.Unit ? d.Unit : null,
            f.Expiry ? d.Expiry is { } ex ? "⌛ " + ex : null : null,
            f.PackedDate ? d.PackedDate : null,
            f.Supplier ? d.Supplier : null,
        }.Where(x => !string.IsNullOrEmpty(x)).Select(x => Esc(x!)));
        if (footer.Length > 0)
            b.Add("<div class=\"lbl-foot\">" + footer + "</div>");
        // Fragments are joined with no separator, and the box's flex column stacks them.
        return string.Concat(b);
    }

    // ───────── HTML engine: full sheet page (port of sheetHtml) ─────────

    /// <summary>Port of the JS <c>sheetHtml(labels,s,title)</c> — a print-ready HTML document. The
    /// sheet outputs lay out in a grid; thermal outputs use block flow with a page break after
    /// every cell.</summary>
    public static string SheetHtml(IReadOnlyList<LabelData> labels, PosLabelSettings s, string title)
    {
        // Every label gets its own inv-label-box, which LabelCss sizes and the layout rule
        // arranges.
        string body = string.Concat(labels.Select(d => "<div class=\"inv-label-box\">" + RenderLabelHtml(d, s) + "</div>"));
        bool sheet = s.Output == LabelOutput.Sheet;
        // Sheets use the configured PageSize string as given, plus a margin. Thermal output makes
        // each page exactly one label with no margin.
        string pageRule = sheet
            ? $"@page {{ size:{s.PageSize}; margin:{F(s.MarginMm)}mm; }}"
            : $"@page {{ size:{F(s.WidthMm)}mm {F(s.HeightMm)}mm; margin:0; }}";
        // The grid keeps CSS Grid's natural auto-flow (left→right, next row).
        string layoutRule = sheet
            ? $".sheet {{ display:grid; grid-template-columns:repeat({s.Cols}, {F(s.WidthMm)}mm); gap:{F(s.GutterMm)}mm; justify-content:center; }}"
            : ".sheet { display:block; } .inv-label-box { page-break-after:always; }";
        // body.inv-label-scope — the scope lives on the body element itself, not a child wrapper.
        return $$"""
            <!doctype html><html><head><meta charset="utf-8"><title>{{Esc(title)}}</title>
            <style>
            {{pageRule}}
            * { -webkit-print-color-adjust:exact; print-color-adjust:exact; }
            html,body { margin:0; }
            {{LabelCss(s)}}{{PriceTagCss(s)}}
            {{layoutRule}}
            </style></head>
            <body class="inv-label-scope"><div class="sheet">{{body}}</div>
            <script>window.onload=function(){setTimeout(function(){window.print();},200);};</script>
            </body></html>
            """;
    }

    // ───────── ESC/POS engine: LabelData → PrintDocument ─────────

    // Pure ASCII guards (NOT transliteration) for the thermal output.

    private static bool Ascii(string s) => s.All(c => c is >= ' ' and <= '~');

    /// <summary>Keep the value only if it is fully ASCII, else "".</summary>
    private static string AsciiOnly(string? s) => s is not null && Ascii(s) ? s : "";

    /// <summary>Drops every non-ASCII character and trims the rest.</summary>
    private static string StripNonAscii(string s) =>
        new string(s.Where(c => c is >= ' ' and <= '~').ToArray()).Trim();

    /// <summary>Port of <c>thermalDoc(d,s)</c>: LabelData → the POS driver's own
    /// <see cref="PrintDocument"/> IR.</summary>
    public static PrintDocument ThermalDocument(LabelData d, PosLabelSettings settings)
    {
        // Output begins with one feed line and ends with two.
        var f = settings.Fields;
        var doc = new List<PrintLine> { new PrintLine(Type: "feed", Count: 1) };
        // The name is printed only if every character is printable ASCII. Otherwise it is left out
        // entirely rather than cut down.
        if (f.Name && AsciiOnly(d.Name) is { Length: > 0 } name)
            doc.Add(new PrintLine("text", name, Align: "center", Bold: true));
        if (f.Price && d.Price is { } priceRaw)
        {
            // `size:2` is the Epson double size.
            string price = StripNonAscii(priceRaw);
            if (price.Length > 0)
                doc.Add(new PrintLine("text",
                    d.PriceMark ? price + " *" : price, Align: "center", Size: 2));
            // The old price goes on its own line in parentheses, and only if something is left
            // after stripping.
            if (d.OldPrice is { } old && StripNonAscii(old) is { Length: > 0 } oldAscii)
                doc.Add(new PrintLine("text", "(" + oldAscii + ")", Align: "center"));
        }

        // Barcode and QR values are passed on without the ASCII filtering.
        if (f.Barcode && d.BarcodeValue is { } barcode)
            doc.Add(new PrintLine("barcode", null, null, false, null, null, null, null, barcode));
        if (f.Qr && d.QrValue is { } qr)
            doc.Add(new PrintLine("qr", null, null, false, null, null, null, null, qr, 5));
        // Unit and expiry are joined first and the ASCII check is done on the whole string, so one
        // non-ASCII part drops the entire line. Here expiry gets no hourglass prefix.
        string tail = AsciiOnly(string.Join("  ", new[]
        {
            f.Unit ? d.Unit : null,
            f.Expiry ? d.Expiry : null,
        }.Where(x => !string.IsNullOrEmpty(x))));
        if (tail.Length > 0)
            doc.Add(new PrintLine("text", tail, Align: "center"));
        doc.Add(new PrintLine("feed", Count: 2));
        return new PrintDocument(32, doc, false, false);
    }

    // ───────── batch expansion + stable op ids ─────────

    /// <summary>Port of <c>expandQtyLabels</c>: each item ×qty, quantity clamped ≥1, order preserved.</summary>
    public static IReadOnlyList<LabelData> Expand(IEnumerable<(LabelData Data, int Qty)> items) =>
        items.SelectMany(i => Enumerable.Repeat(i.Data, Math.Max(1, i.Qty))).ToArray();

    /// <summary>Stable per-op id: retries of the same batch+index reuse it, so it can serve as the
    /// hardware-dedup key.</summary>
    public static string OpId(string batch, int index) =>
        "label-" + batch + "-" + index.ToString(CultureInfo.InvariantCulture);
}
