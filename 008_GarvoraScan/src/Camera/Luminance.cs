namespace Garvora.Scan.Camera;

/// <summary>
/// Packs a host-side 32bpp bitmap into the luminance bytes the decode path expects (contract in <see cref="Garvora.Scan.Recognition.IBarcodeRecognizer"/>).
/// </summary>
public static class Luminance
{
    /// <summary>BGRA32 → Y. BT.601 fixed-point Y = (R*77 + G*150 + B*29) >> 8. 77+150+29 = 256 exactly,
    /// so the shift is a division by 256 with no bias. <paramref name="stride"/> is per-ROW BYTES; 0 means
    /// the row is exactly <c>width * 4</c>. Short or degenerate input yields an empty array (the recognizer
    /// returns nothing for those, so the failure mode stays "nothing decoded").</summary>
    public static byte[] FromBgra32(byte[] bgra, int width, int height, int stride = 0)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        // A stride of 0 or less means rows are packed tightly, at four bytes per pixel.
        if (stride <= 0) stride = width * 4;
        // The last row needs only width*4 bytes and not a full stride; 10x3 at stride 48 needs
        // 48*2+40 = 136 bytes.
        if (width <= 0 || height <= 0 || bgra.Length < stride * (height - 1) + width * 4)
            return [];

        var y = new byte[width * height];
        for (int row = 0; row < height; row++)
        {
            // Source offsets step by stride, so row padding is skipped; output rows are packed at
            // width.
            int src = row * stride;
            int dst = row * width;
            for (int x = 0; x < width; x++, src += 4)
            {
                // BGRA order: +0 = B, +1 = G, +2 = R, +3 = A (ignored).
                y[dst + x] = (byte)((weighted(bgra, src)) >> 8);
            }
        }
        return y;

        // B weighted 29/256 — the remainder making the three weights sum to 256.
        static int weighted(byte[] b, int at) => b[at + 2] * 77 + b[at + 1] * 150 + b[at] * 29;
    }
}
