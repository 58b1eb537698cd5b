/*
 * Encodes a rendered label as one TSPL job: setup commands, the whole label as a single BITMAP,
 * and then, if the codes are not already in that bitmap, native BARCODE and QRCODE commands drawn
 * over it, closed by PRINT. Every command ends in CRLF.
 */
using System.Text;
using Garvora.Print.Label;
using Garvora.Print.Render;

namespace Garvora.Print.Driver;

public sealed class TsplDriver : ILabelDriver
{
    public static readonly TsplDriver Instance = new();
    public PrinterLanguage Language => PrinterLanguage.Tspl;

    public byte[] Encode(LabelImage image, int copies, PrinterOptions opts)
    {
        // Commands are ASCII, so UTF-8 changes only the bytes of a non-ASCII QR value, which the
        // QR code then carries as UTF-8 like the drawn one.
        byte[] Text(string s) => Encoding.UTF8.GetBytes(s);
        // Text and Line both write into this one buffer, so the command order is the order of the
        // calls.
        using var output = new MemoryStream();
        void Line(string s) => output.Write(Text(s + "\r\n"));
        // Round1 keeps one decimal, so a width of 50.04 mm becomes 50.0 and is sent as "50".
        Line($"SIZE {DriverText.Mm(Round1(image.LabelWidthMm))} mm,{DriverText.Mm(Round1(image.LabelHeightMm))} mm");
        Line($"GAP {DriverText.Mm(opts.GapMm)} mm,0 mm");
        Line("DIRECTION 1,0");
        Line("REFERENCE 0,0");
        // Values outside the ranges TSPL accepts are clamped rather than rejected, so a density of
        // 20 is sent as 15.
        Line("DENSITY " + DriverText.I(Math.Clamp(opts.Density, 0, 15)));
        Line("SPEED " + DriverText.I(Math.Clamp(opts.Speed, 1, 12)));
        Line("CLS");
        var bitmap = image.Bitmap;
        // The arguments are x, y, width in bytes per row, height in rows and mode 0. The packed
        // row bytes follow directly as binary, then CRLF ends the command.
        output.Write(Text($"BITMAP 0,0,{DriverText.I(bitmap.RowBytes)},{DriverText.I(bitmap.Height)},0,"));
        // TSPL prints a dot for each clear bit, so the ink is packed inverted.
        output.Write(bitmap.PackRows(invert: true));
        output.Write(Text("\r\n"));
        // Codes already rasterised into the bitmap must not be sent again, or they would print
        // twice.
        if (!image.CodesDrawn)
        {
            foreach (var code in image.Codes)
            {
                if (code is PlacedLinear linear)
                {
                    // Any symbology besides EAN-13, EAN-8 and UPC-A is sent as Code 128.
                    string kind = linear.Code.Symbology switch
                    {
                        Symbology.Ean13 => "EAN13",
                        Symbology.Ean8 => "EAN8",
                        Symbology.Upca => "UPCA",
                        _ => "128",
                    };
                    // Human-readable text is 2 when shown and 0 when hidden, rotation is 0, and
                    // the narrow and wide bar widths both use ModuleDots.
                    Line($"BARCODE {DriverText.I(linear.X)},{DriverText.I(linear.Y)},\"{kind}\",{DriverText.I(linear.BarHeight)},{(linear.Hri ? 2 : 0)},0,{DriverText.I(linear.ModuleDots)},{DriverText.I(linear.ModuleDots)},\"{Quote(linear.Code.Value)}\"");
                    continue;
                }
                if (code is PlacedQr qr)
                {
                    // Uses error correction M, a cell width of ModuleDots, auto mode A and no
                    // rotation.
                    Line($"QRCODE {DriverText.I(qr.X)},{DriverText.I(qr.Y)},M,{DriverText.I(qr.ModuleDots)},A,0,\"{Quote(qr.Qr.Value)}\"");
                }
            }
        }
        // A copy count below 1 still prints one label.
        Line("PRINT 1," + DriverText.I(Math.Max(copies, 1)));
        return output.ToArray();

        static double Round1(double v) => KMath.RoundToInt(v * 10) / 10d;

        // Each double quote becomes TSPL's \["] escape, so the value cannot close its quoted
        // string early.
        static string Quote(string s) => s.Replace("\"", "\\[\"]");
    }
}
