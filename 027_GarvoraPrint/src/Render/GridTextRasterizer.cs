/*
 * Rasterizes text without fonts: each non-space character becomes a hollow box one advance wide
 * with one inner dot whose position follows the character code, so output depends only on text,
 * size and weight.
 */
using System;

namespace Garvora.Print.Render;

/// <summary>
/// 決定論的な格子フォント。OS フォントに依存しない。
/// </summary>
public sealed class GridTextRasterizer : ITextRasterizer
{
    /// <summary>
    /// At least 1, so empty text still gives a legal bitmap width.
    /// </summary>
    public int Measure(string text, float sizeDots, bool bold)
        => Math.Max(text.Length * Advance(sizeDots, bold), 1);

    public MonoBitmap Render(string text, float sizeDots, bool bold, int lineHeightDots)
    {
        int adv = Advance(sizeDots, bold);
        var bmp = new MonoBitmap(Measure(text, sizeDots, bold), Math.Max(lineHeightDots, 1));
        int cell = Math.Max((int)(sizeDots * 0.7f), 1);
        int top = Math.Max((lineHeightDots - cell) / 2, 0);
        int thick = bold ? 2 : 1;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == ' ') continue;
            int x = i * adv;
            int w = Math.Max(adv - 1, 1);
            bmp.FillRect(x, top, w, thick);
            bmp.FillRect(x, top + cell - thick, w, thick);
            bmp.FillRect(x, top, thick, cell);
            bmp.FillRect(x + w - thick, top, thick, cell);
            bmp.FillRect(x + 1 + text[i] % Math.Max(w - 1, 1), top + cell / 2, 1, 1);
        }
        return bmp;
    }

    /// <summary>
    /// Advance is 60% of the size plus one dot for bold, never below 2; size 10 bold gives 6 + 1 =
    /// 7.
    /// </summary>
    private static int Advance(float sizeDots, bool bold) => Math.Max((int)(sizeDots * 0.6f) + (bold ? 1 : 0), 2);
}
