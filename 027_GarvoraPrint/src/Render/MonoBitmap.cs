/*
 * Holds a one-bit image as a row-major bool array and serves as the drawing surface for labels and
 * glyphs. The indexer, FillRect and Blit clip to the bounds, so callers may place content partly
 * off the canvas; PackRows turns rows into MSB-first packed bytes.
 */
using System;
using System.Text;

namespace Garvora.Print.Render;

/// <summary>
/// 1bit 単色のビットマップ。
/// </summary>
public sealed class MonoBitmap
{
    private readonly bool[] _dots;

    public MonoBitmap(int width, int height)
    {
        // Zero or negative sizes are rejected, which is why callers clamp sizes to at least 1.
        if (width <= 0 || height <= 0) throw new ArgumentException($"empty bitmap {width}×{height}");
        Width = width;
        Height = height;
        _dots = new bool[width * height];
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Rounded up; width 10 needs 2 bytes per row.
    /// </summary>
    public int RowBytes => (Width + 7) / 8;

    public bool this[int x, int y]
    {
        // Reads outside the bitmap return false.
        get => x >= 0 && x < Width && y >= 0 && y < Height && _dots[y * Width + x];
        set { if (x >= 0 && x < Width && y >= 0 && y < Height) _dots[y * Width + x] = value; }
    }

    public void FillRect(int x, int y, int w, int h, bool on = true)
    {
        // Clipped to the bitmap; a zero or negative width or height draws nothing.
        int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0);
        int x1 = Math.Min(x + w, Width), y1 = Math.Min(y + h, Height);
        for (int yy = y0; yy < y1; yy++)
            for (int xx = x0; xx < x1; xx++)
                _dots[yy * Width + xx] = on;
    }

    public void Blit(MonoBitmap src, int x, int y)
    {
        for (int sy = 0; sy < src.Height; sy++)
        {
            int dy = y + sy;
            if (dy < 0 || dy >= Height) continue;
            for (int sx = 0; sx < src.Width; sx++)
                if (src._dots[sy * src.Width + sx]) this[x + sx, dy] = true;
        }
    }

    public bool RowEmpty(int y)
    {
        // Expects y within the bitmap.
        int o = y * Width;
        for (int x = 0; x < Width; x++) if (_dots[o + x]) return false;
        return true;
    }

    /// <summary>y0〜y1 の 1bit ラスタ（MSB 先頭）。invert で白黒を反転する。</summary>
    public byte[] PackRows(int y0 = 0, int? y1 = null, bool invert = false)
    {
        int end = y1 ?? Height;
        int rb = RowBytes;
        // y1 is exclusive and defaults to the full height.
        var bits = new byte[rb * (end - y0)];
        for (int y = y0; y < end; y++)
        {
            int o = y * Width;
            for (int b = 0; b < rb; b++)
            {
                int v = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int x = b * 8 + bit;
                    if (x < Width && _dots[o + x]) v |= 0x80 >> bit;
                }
                // Pad bits past Width start as 0, so invert turns them to 1; width 10 with only x
                // = 0 inked packs to 0x80, 0x00, or inverted to 0x7F, 0xFF.
                bits[(y - y0) * rb + b] = (byte)(invert ? ~v : v);
            }
        }
        return bits;
    }

    public MonoBitmap Copy()
    {
        var c = new MonoBitmap(Width, Height);
        Array.Copy(_dots, c._dots, _dots.Length);
        return c;
    }

    public int InkCount()
    {
        int n = 0;
        foreach (bool d in _dots) if (d) n++;
        return n;
    }

    /// <summary>目視用のダンプ。</summary>
    public string ToAscii()
    {
        var sb = new StringBuilder((Width + 1) * Height);
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++) sb.Append(_dots[y * Width + x] ? '#' : '.');
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
