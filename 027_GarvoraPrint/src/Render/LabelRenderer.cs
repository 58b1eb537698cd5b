/*
 * Turns label data and settings into a one-bit image by stacking blocks top to bottom in the order
 * Spec.Order gives, recognising name, meta, price, barcode, qr and foot, each added only when its
 * field is enabled and has a value. Each block reports its height before drawing, so Render can
 * total them, shorten the first barcode's bars on overflow and centre the stack vertically. Text
 * goes through the injected rasterizer; every barcode or QR block records its position, and with
 * nativeCodes the symbols are recorded but not drawn into the bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Print.Label;
using Garvora.Print.Spec;

namespace Garvora.Print.Render;

public sealed class LabelRenderer(LabelLayoutSpec spec, ITextRasterizer text)
{
    public LabelLayoutSpec Spec { get; } = spec;

    private const string Ellipsis = "…";

    /// <summary>
    /// Word separators for Wrap: ASCII space and the five ASCII control whitespace characters; any
    /// other whitespace stays inside a word.
    /// </summary>
    private static readonly char[] JvmSpaces = ['\u0020', '\u0009', '\u000a', '\u000b', '\u000c', '\u000d'];

    public LabelImage Render(LabelData data, LabelSettings settings, int dpi = 203, int? maxWidthDots = null,
        bool nativeCodes = false)
    {
        // Dots per millimetre; at 203 dpi this is about 7.99, so a 50 mm label is about 400 dots
        // wide.
        double dpmm = dpi / 25.4;
        int Dots(double mm) => KMath.RoundToInt(mm * dpmm);

        int width = Dots(settings.WidthMm);
        // A positive maxWidthDots can only narrow the label; null or non-positive values are
        // ignored, and height is never limited.
        if (maxWidthDots is > 0) width = Math.Min(width, maxWidthDots.Value);
        int height = Dots(settings.HeightMm);
        int pad    = Dots(Spec.PaddingMm);
        // Clamped to 1 so the inner area stays positive even when padding exceeds the label size.
        int innerW = Math.Max(1, width - 2 * pad);
        int innerH = Math.Max(1, height - 2 * pad);

        LabelFields fields = settings.Fields;
        // The clamped scale (0.7 to 1.5) multiplies font sizes and the QR target size, but not
        // padding, margins or barcode bar height.
        double k = Math.Clamp(settings.FontScale, 0.7, 1.5);

        var blocks = new List<Block>();
        // Unknown part names add nothing; a name listed twice adds its block twice.
        foreach (string part in Spec.Order)
        {
            switch (part)
            {
                case "name":
                    if (!fields.Name || string.IsNullOrWhiteSpace(data.Name)) break;
                    blocks.Add(NameBlock(data.Name, Spec.Name.FontMm * k * dpmm,
                        Dots(Spec.Name.MaxHeightMm), innerW));
                    break;

                case "meta":
                {
                    var parts = new List<string>();
                    foreach (string f in Spec.Meta.Fields)
                    {
                        // Only category and storage are recognised; other meta field names are
                        // skipped.
                        string? value = f switch
                        {
                            "category" => fields.Category ? data.Category : null,
                            "storage"  => fields.Storage ? data.Storage : null,
                            _ => null
                        };
                        if (!string.IsNullOrWhiteSpace(value)) parts.Add(value!);
                    }
                    if (parts.Count == 0) break;
                    blocks.Add(LineBlock(string.Join(Spec.Meta.Join, parts),
                        Spec.Meta.FontMm * k * dpmm, bold: false, innerW, marginTop: 0));
                    break;
                }

                case "price":
                    if (!fields.Price || string.IsNullOrWhiteSpace(data.Price)) break;
                    blocks.Add(MakePriceBlock(data.Price, data.PriceMark, scaleDpmm: k * dpmm,
                        margin: Dots(Spec.Price.MarginMm), gap: Dots(0.3),
                        innerW: innerW));
                    break;

                case "barcode":
                    if (!fields.Barcode || string.IsNullOrWhiteSpace(data.BarcodeValue)) break;
                    Block? code = MakeBarcodeBlock(data.BarcodeValue!, settings, fields.BarcodeText,
                        scaleDpmm: k * dpmm, barH: Dots(Spec.Barcode.BarHeightMm),
                        margin: Dots(Spec.Barcode.MarginMm), innerW,
                        native: nativeCodes);
                    if (code != null) blocks.Add(code);
                    break;

                case "qr":
                    if (!fields.Qr || string.IsNullOrWhiteSpace(data.QrValue)) break;
                    Block? qr = MakeQrBlock(data.QrValue!,
                        target: Spec.Qr.HeightMm * k * dpmm, margin: Dots(Spec.Qr.MarginMm),
                        innerW, native: nativeCodes);
                    if (qr != null) blocks.Add(qr);
                    break;

                case "foot":
                    var foot = new List<string>();
                    foreach (string f in Spec.Foot.Fields)
                    {
                        string? value = f switch
                        {
                            "unit"       => fields.Unit ? data.Unit : null,
                            "expiry"     => fields.Expiry && !string.IsNullOrWhiteSpace(data.Expiry)
                                ? Spec.Foot.ExpiryPrefix + data.Expiry : null,
                            "packedDate" => fields.PackedDate ? data.PackedDate : null,
                            "supplier"   => fields.Supplier ? data.Supplier : null,
                            _ => null
                        };
                        if (!string.IsNullOrWhiteSpace(value)) foot.Add(value!);
                    }
                    if (foot.Count == 0) break;
                    blocks.Add(LineBlock(string.Join(Spec.Foot.Join, foot),
                        Spec.Foot.FontMm * k * dpmm, bold: false, innerW,
                        marginTop: Dots(Spec.Foot.MarginTopMm)));
                    break;
            }
        }

        // If the blocks are taller than the inner area, only the first barcode's bars give way,
        // down to 4 mm; with innerH 300 and content 340, an 80-dot bar becomes 40.
        int contentH = blocks.Sum(b => b.Height);
        int excess = contentH - innerH;
        if (excess > 0)
            blocks.OfType<BarcodeBlock>().FirstOrDefault()?.Shrink(excess, Dots(4.0));

        var bmp = new MonoBitmap(width, height);
        var codes = new List<PlacedCode>();
        // Recomputed after shrinking; if content still overflows, the offset goes negative and the
        // overflow is split above and below, where MonoBitmap clips it.
        int top = pad + (innerH - blocks.Sum(b => b.Height)) / 2;
        foreach (Block block in blocks)
        {
            block.Draw(bmp, pad, innerW, top, codes);
            top += block.Height;
        }

        // codesDrawn is false when codes were only recorded, so the printer side must draw them.
        return new LabelImage(bmp, codes, codesDrawn: !nativeCodes, dpi,
            settings.WidthMm, settings.HeightMm);
    }

    // ────── ブロック ──────

    private abstract class Block
    {
        /// <summary>
        /// Must equal the vertical space Draw uses, since Render advances top by this value between
        /// blocks.
        /// </summary>
        public abstract int Height { get; }
        public abstract void Draw(MonoBitmap bmp, int left, int innerW, int top,
            List<PlacedCode> codes);
    }

    private Block NameBlock(string name, double size, int maxHeight, int innerW)
    {
        float s = (float)size;
        // Allowed lines are floor(maxHeight / lineH), at least 1; maxHeight 80 and lineH 26 give 3
        // lines.
        int lineH = (int)Math.Ceiling(size * Spec.Name.LineHeight);
        int maxLines = Math.Max(1, (int)Math.Floor((double)maxHeight / lineH));
        var lines = Wrap(name.Trim(), s, Spec.Name.Bold, innerW, maxLines);
        return new TextLines(text, lines, s, Spec.Name.Bold, lineH, marginTop: 0);
    }

    private Block LineBlock(string s, double size, bool bold, int innerW, int marginTop)
    {
        float siz = (float)size;
        // One line only, ellipsized to fit, with a fixed line height of 1.15 times the size.
        return new TextLines(text, [Ellipsize(s, siz, bold, innerW)], siz, bold,
            lineH: (int)Math.Ceiling(size * 1.15), marginTop);
    }

    private sealed class TextLines(ITextRasterizer text, IReadOnlyList<string> lines,
        float size, bool bold, int lineH, int marginTop) : Block
    {
        public override int Height => marginTop + lines.Count * lineH;

        public override void Draw(MonoBitmap bmp, int left, int innerW, int top,
            List<PlacedCode> codes)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                MonoBitmap img = text.Render(lines[i], size, bold, lineH);
                // Each line is centred on its own; a line wider than innerW starts left of the
                // padding.
                bmp.Blit(img, left + (innerW - img.Width) / 2, top + marginTop + i * lineH);
            }
        }
    }

    /// <summary>
    /// Lets PriceBlock reach the rasterizer.
    /// </summary>
    internal ITextRasterizer Text => text;

    /// <summary>価格ブロック。元の半分の大きさまで縮めて幅に収める。</summary>
    private Block MakePriceBlock(string price, bool markOn, double scaleDpmm, int margin, int gap,
        int innerW)
    {
        string? mark = markOn ? Spec.Price.MarkText : null;
        float size = (float)(Spec.Price.FontMm * scaleDpmm);
        float markSize = (float)(Spec.Price.MarkFontMm * scaleDpmm);
        // Both sizes shrink by 8% per step until price, gap and mark fit or the price size is no
        // longer above half; the last step can land just under half, and the text may still
        // overflow.
        float floor = size / 2;
        while (size > floor
               && text.Measure(price, size, Spec.Price.Bold)
               + (mark != null ? gap + text.Measure(mark, markSize, Spec.Price.Bold) : 0) > innerW)
        {
            size *= 0.92f;
            markSize *= 0.92f;
        }
        return new PriceBlock(this, price, mark, size, markSize, gap, margin);
    }

    private sealed class PriceBlock(LabelRenderer r, string price, string? mark,
        float size, float markSize, int gap, int margin) : Block
    {
        /// <summary>
        /// The mark uses its own 1.1× line height and shares the price's top edge.
        /// </summary>
        private readonly int _lineH = (int)Math.Ceiling(size * r.Spec.Price.LineHeight);
        public override int Height => margin + _lineH + margin;

        public override void Draw(MonoBitmap bmp, int left, int innerW, int top, List<PlacedCode> codes)
        {
            MonoBitmap img = r.Text.Render(price, size, r.Spec.Price.Bold, _lineH);
            MonoBitmap? markImg = mark == null ? null
                : r.Text.Render(mark, markSize, r.Spec.Price.Bold,
                    (int)Math.Ceiling(markSize * 1.1f));
            int total = img.Width + (markImg != null ? markImg.Width + gap : 0);
            int x = left + (innerW - total) / 2;
            bmp.Blit(img, x, top + margin);
            if (markImg != null) bmp.Blit(markImg, x + img.Width + gap, top + margin);
        }
    }

    /// <summary>
    /// バーコードブロック。符号化できないか幅に入らなければ HRI だけにする。
    /// </summary>
    private Block? MakeBarcodeBlock(string value, LabelSettings settings, bool hri, double scaleDpmm,
        int barH, int margin, int innerW, bool native)
    {
        float hriSize = (float)(Spec.Barcode.HriFontMm * scaleDpmm);
        int hriH = (int)Math.Ceiling(hriSize * 1.15f);

        LinearCode? code = Barcodes.Linear(value, settings.Symbology);
        // Falls back to the value as text when encoding fails or the code is wider than innerW
        // even at one dot per module; with HRI off the block is dropped. The fallback puts the
        // margin only above the text.
        if (code == null || code.Width > innerW)
            return hri ? new TextLines(text, [Ellipsize(value, hriSize, false, innerW)], hriSize,
                false, hriH, margin) : null;

        // Largest whole module that fits, capped by MaxModuleDots (treated as 1 when not
        // positive); innerW 380 and a 95-module code give 4.
        int module = Math.Clamp(innerW / code.Width, 1, Math.Max(1, Spec.Barcode.MaxModuleDots));
        return new BarcodeBlock(text, code, module, barH, hri, hriSize, hriH, margin, native);
    }

    private sealed class BarcodeBlock(ITextRasterizer text, LinearCode code, int module, int barH,
        bool hri, float hriSize, int hriH, int margin, bool native) : Block
    {
        /// <summary>
        /// Mutable so Render can shorten the bars after the block is built and before it is drawn.
        /// </summary>
        private int _barH = barH;

        public override int Height => margin + _barH + (hri ? hriH : 0) + margin;

        public void Shrink(int by, int minBar) => _barH = Math.Max(minBar, _barH - by);

        public override void Draw(MonoBitmap bmp, int left, int innerW, int top, List<PlacedCode> codes)
        {
            int bw = code.Width * module;
            int x = left + (innerW - bw) / 2;
            int y = top + margin;
            // Recorded even when native, so the printer receives the position, module size and bar
            // height.
            codes.Add(new PlacedLinear(x, y, code, module, _barH, hri, hriH));
            if (native) return;                       // 線はプリンタ側が引く
            for (int i = 0; i < code.Modules.Length; i++)
                if (code.Modules[i]) bmp.FillRect(x + i * module, y, module, _barH);
            if (hri)
            {
                MonoBitmap t = text.Render(code.Value, hriSize, false, hriH);
                // The HRI text is centred independently of the bars, directly under them.
                bmp.Blit(t, left + (innerW - t.Width) / 2, y + _barH);
            }
        }
    }

    // ────── QR ──────

    private sealed class QrBlock(QrMatrix qr, int module, int margin, bool native) : Block
    {
        public override int Height => margin + qr.Size * module + margin;

        public override void Draw(MonoBitmap bmp, int left, int innerW, int top, List<PlacedCode> codes)
        {
            int size = qr.Size * module;
            int x = left + (innerW - size) / 2;
            int y = top + margin;
            codes.Add(new PlacedQr(x, y, qr, module));
            if (native) return;
            for (int cy = 0; cy < qr.Size; cy++)
                for (int cx = 0; cx < qr.Size; cx++)
                    if (qr[cx, cy]) bmp.FillRect(x + cx * module, y + cy * module, module, module);
        }
    }

    private static Block? MakeQrBlock(string value, double target, int margin, int innerW,
        bool native)
    {
        QrMatrix? qr = Barcodes.Qr(value);
        if (qr == null) return null;
        // Module is the smaller of the size budget and the width budget; target 160 and size 25
        // give 6, but innerW 100 gives 4, so 4. Below 1 the QR is dropped with no text fallback.
        int module = Math.Min((int)Math.Floor(target / qr.Size), innerW / qr.Size);
        return module >= 1 ? new QrBlock(qr, module, margin, native) : null;
    }

    // ────── 文字フィット ──────

    private string Ellipsize(string s, float size, bool bold, int maxW)
    {
        // Drops one character at a time from the end, trimming trailing whitespace before adding
        // the ellipsis; if nothing fits, the ellipsis alone is returned even if it is too wide.
        if (text.Measure(s, size, bold) <= maxW) return s;
        int n = s.Length;
        while (n > 0 && text.Measure(s[..n].TrimEnd() + Ellipsis, size, bold) > maxW) n--;
        return n == 0 ? Ellipsis : s[..n].TrimEnd() + Ellipsis;
    }

    /// <summary>名称だけがこれを使う。</summary>
    private List<string> Wrap(string s, float size, bool bold, int maxW, int maxLines)
    {
        var lines = new List<string>();
        var cur = "";
        bool Fits(string t) => text.Measure(t, size, bold) <= maxW;

        // Greedy fill: words join the current line with one space while it fits.
        foreach (string word in s.Split(JvmSpaces, StringSplitOptions.RemoveEmptyEntries))
        {
            string next = cur.Length == 0 ? word : cur + " " + word;
            if (Fits(next)) { cur = next; continue; }
            // The current line is closed before the word that did not fit is placed.
            if (cur.Length > 0) { lines.Add(cur); cur = ""; }
            string rest = word;
            // A word too wide for a line is cut into the longest prefixes that fit, at least one
            // character each.
            while (!Fits(rest))
            {
                int n = rest.Length - 1;
                while (n > 1 && !Fits(rest[..n])) n--;
                n = Math.Max(n, 1);
                lines.Add(rest[..n]);
                rest = rest[n..];
            }
            // The remainder of a broken word starts the new current line, so following words can
            // join it.
            cur = rest;
        }
        if (cur.Length > 0) lines.Add(cur);
        if (lines.Count <= maxLines) return lines;

        // Extra lines are dropped and the last kept line loses characters until it plus the
        // ellipsis fits; the caller guarantees maxLines is at least 1.
        var kept = lines.Take(maxLines).ToList();
        string last = kept[maxLines - 1];
        while (last.Length > 0 && text.Measure(last.TrimEnd() + Ellipsis, size, bold) > maxW)
            last = last[..^1];
        kept[maxLines - 1] = last.TrimEnd() + Ellipsis;
        return kept;
    }
}
