using System.IO;
using System.Text;
using Garvora.Print.Label;
using Garvora.Print.Render;

namespace Garvora.Print.Driver;

/// <summary>
/// ESC/POS encoder for receipt-style thermal printers: the label bitmap is sent as raster bands,
/// with native barcodes and QR codes inserted at their vertical position unless already drawn.
/// </summary>
public sealed class EscPosDriver : ILabelDriver
{
    public static readonly EscPosDriver Instance = new();
    public PrinterLanguage Language => PrinterLanguage.EscPos;
    public const int Band = 128;

    public byte[] Encode(LabelImage image, int copies, PrinterOptions opts)
    {
        var o = new MemoryStream();
        o.Write(new byte[] { 0x1B, 0x40 });          // ESC @ — initialize printer
        o.Write(new byte[] { 0x1B, 0x61, 1 });        // ESC a 1 — center alignment

        // codes in top-to-bottom order, so bitmap and codes are emitted in sequence
        List<PlacedCode> codes = image.CodesDrawn ? new() : image.Codes.OrderBy(c => c.Y).ToList();

        // The whole sequence, including the feed and cut, is repeated for every copy; zero or
        // negative copies print once.
        for (int copy = 0; copy < Math.Max(copies, 1); copy++)
        {
            int y = 0;
            foreach (PlacedCode c in codes)
            {
                // y never moves backwards, so when codes overlap no bitmap row is sent twice, and
                // rows covered by a code are skipped.
                Raster(o, image, y, Math.Max(c.Y, y)); // bitmap rows above the code
                Code(o, c);                            // the code itself
                // For example, a code at Y 100 with height 80 moves y to 180.
                y = Math.Max(c.Y + c.Height, y);
            }
            Raster(o, image, y, image.Height);          // rest from there to end
            o.Write(new byte[] { 0x1B, 0x64, (byte)Math.Clamp(opts.EscposFeedLines, 0, 255) }); // ESC d — feed lines
            if (opts.EscposCut) o.Write(new byte[] { 0x1D, 0x56, 0x42, 0x00 }); // GS V B 0 — feed and cut
        }
        return o.ToArray();
    }

    // Emit 1-bit image rows (1=black) in bands of at most Band rows
    private static void Raster(MemoryStream output, LabelImage image, int y0, int y1)
    {
        var bm = image.Bitmap;
        // yEnd is clamped to the bitmap height, so a code below the image never reads past its
        // rows.
        int rowBytes = bm.RowBytes, yEnd = Math.Min(y1, bm.Height);
        // For example, 300 rows go out as bands of 128, 128 and 44.
        for (int y = y0; y < yEnd; y += Band)
        {
            int rows = Math.Min(Band, yEnd - y);
            output.Write(new byte[]
            {
                0x1D,(byte)'v',(byte)'0',0x00,                       // GS v 0 — raster bit image, normal size
                (byte)(rowBytes & 0xFF),(byte)(rowBytes >> 8),       // bytes per row
                (byte)(rows & 0xFF),(byte)(rows >> 8),               // number of rows
            });
            output.Write(bm.PackRows(y, y + rows));
        }
    }

    // GS k barcodes (Code 128 data prefixed with "{B" for code set B) and GS ( k QR codes
    private static void Code(MemoryStream output, PlacedCode c)
    {
        if (c is PlacedLinear li)
        {
            // GS h = bar height, GS w = module width, GS H = text position (2 = below, 0 = none)
            output.Write(new byte[] { 0x1D, 0x68, (byte)Math.Clamp(li.BarHeight, 1, 255) });
            output.Write(new byte[] { 0x1D, 0x77, (byte)Math.Clamp(li.ModuleDots, 1, 6) });
            output.Write(new byte[] { 0x1D, 0x48, (byte)(li.Hri ? 0x02 : 0x00) });
            var (t, data) = li.Code.Symbology switch
            {
                Symbology.Ean13 => (67, Take(li.Code.Value, 12)),
                Symbology.Ean8 => (68, Take(li.Code.Value, 7)),
                Symbology.Upca => (65, Take(li.Code.Value, 11)),
                _ => (73, "{B" + li.Code.Value),
            };
            // ASCII encoding replaces non-ASCII characters with '?'.
            byte[] d = Encoding.ASCII.GetBytes(data);
            // The length is a single byte, so data longer than 255 bytes does not fit.
            output.Write(new byte[] { 0x1D, 0x6B, (byte)t, (byte)d.Length });
            output.Write(d);
            output.WriteByte(0x0A);
        }
        else if (c is PlacedQr q)
        {
            byte[] d = Encoding.UTF8.GetBytes(q.Qr.Value);

            output.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 }); // model 2
            output.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)Math.Clamp(q.ModuleDots, 1, 16) }); // module size
            output.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 }); // error correction level M

            // store the data in the symbol buffer
            int dl = d.Length + 3;
            output.Write(new byte[] { 0x1D, 0x28, 0x6B, (byte)(dl & 0xFF), (byte)(dl >> 8), 0x31, 0x50, 0x30 });
            output.Write(d);

            output.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 }); // print the stored symbol
            output.WriteByte(0x0A);
        }
    }

    /// <summary>
    /// Strings no longer than n are returned unchanged.
    /// </summary>
    internal static string Take(string s, int n) => s.Length > n ? s.Substring(0, n) : s;
}
