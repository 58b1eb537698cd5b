/*
 * Turns text into a 1-bit bitmap of fixed line height and measures its width. Drawing goes through
 * a private STA runner because WPF visuals need an STA thread. The design metrics center the glyph
 * box in the line. Grey pixels are then cut to ink by luma.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvora.Print.Render;

namespace Garvora.Print.Windows;

/// <summary>
/// Draws text with WPF/DirectWrite into a 1-bit bitmap. Bold uses the
/// family's bold weight.
/// </summary>
public sealed class WpfTextRasterizer : ITextRasterizer, IDisposable
{
    public const string DefaultFamily = "Arial, Segoe UI, Global User Interface";

    private readonly Typeface _regular;
    private readonly Typeface _bold;
    private readonly StaRunner _sta = new();

    public WpfTextRasterizer(string family = DefaultFamily)
    {
        // A fallback list: Arial for Latin, Segoe UI / Global User Interface for coverage.
        var fam = new FontFamily(family);
        _regular = new Typeface(fam, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        _bold = new Typeface(fam, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    }

    /// <summary>
    /// Sizes below 0.5 are raised to 0.5.
    /// </summary>
    private FormattedText Text(string text, float sizeDots, bool bold) => new(
        text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        bold ? _bold : _regular, Math.Max(sizeDots, 0.5),
        Brushes.Black, pixelsPerDip: 1.0); // sizes and metrics are in device pixels

    /// <summary>
    /// Runs on the caller's thread and never returns less than 1.
    /// </summary>
    public int Measure(string text, float sizeDots, bool bold) =>
        Math.Max((int)Math.Ceiling(Text(text, sizeDots, bold).WidthIncludingTrailingWhitespace), 1);

    public MonoBitmap Render(string text, float sizeDots, bool bold, int lineHeightDots) =>
        _sta.Run(() =>
        {
            var ft = Text(text, sizeDots, bold);
            // Width matches Measure, so the bitmap is as wide as the measured text.
            int w = Math.Max((int)Math.Ceiling(ft.WidthIncludingTrailingWhitespace), 1);
            int h = Math.Max(lineHeightDots, 1);

            // Center the face's ascent+descent box vertically, using the design metrics
            // scaled to dots rather than the formatted line box.
            var (ascDots, inkDots) = Metrics(ft, sizeDots, bold);
            // Example: h=30, ascent=20, ink=6 gives (30-26)/2+20=22, so the baseline sits on row
            // 22. A box taller than h gives a negative margin, and glyphs may be clipped.
            double inkTop = (h - (ascDots + inkDots)) / 2 + ascDots;

            var visual = new DrawingVisual();
            TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
            TextOptions.SetTextFormattingMode(visual, TextFormattingMode.Ideal);
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
                // Offsetting by ft.Baseline puts the text's baseline at inkTop.
                dc.DrawText(ft, new System.Windows.Point(0, inkTop - ft.Baseline));
            }

            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            var px = new int[w * h];
            // Stride is w*4 because each Pbgra32 pixel fills one int, with blue in the low byte.
            rtb.CopyPixels(px, w * 4, 0);

            var bmp = new MonoBitmap(w, h);
            for (int i = 0; i < px.Length; i++)
            {
                int p = px[i];
                int b = p & 0xFF, g = (p >> 8) & 0xFF, r = (p >> 16) & 0xFF;
                // Luma < 128 = ink.
                if ((r * 299 + g * 587 + b * 114) / 1000 < 128) bmp[i % w, i / w] = true;
            }
            return bmp;
        });

    private (double Ascent, double Ink) Metrics(FormattedText ft, float sizeDots, bool bold)
    {
        var face = bold ? _bold : _regular;
        // Glyph typeface metrics are fractions of the em, so they are multiplied by the size.
        // Without a glyph typeface, the formatted text's own values in dots are used.
        if (face.TryGetGlyphTypeface(out var gt))
            return (gt.Baseline * sizeDots, Math.Max(gt.Height - gt.Baseline, 0) * sizeDots);
        return (ft.Baseline, Math.Max(ft.Height - ft.Baseline, 0));
    }

    public void Dispose() => _sta.Dispose();
}
