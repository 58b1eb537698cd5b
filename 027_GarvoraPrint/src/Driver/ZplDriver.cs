/*
 * Builds a ZPL format from ^XA to ^XZ in a StringBuilder and then encodes it as UTF-8. Width and
 * length come from the bitmap in dots, followed by darkness and speed. The whole bitmap is sent as
 * one hex ^GFA graphic. If the codes were not drawn into it, native barcode fields follow, and ^PQ
 * sets the quantity.
 */
using System.Text;
using Garvora.Print.Label;
using Garvora.Print.Render;

namespace Garvora.Print.Driver;

public sealed class ZplDriver : ILabelDriver
{
    public static readonly ZplDriver Instance = new();
    public PrinterLanguage Language => PrinterLanguage.Zpl;

    public byte[] Encode(LabelImage image, int copies, PrinterOptions opts)
    {
        var bitmap = image.Bitmap;
        var sb = new StringBuilder();
        sb.Append("^XA\r\n");
        sb.Append("^PW").Append(DriverText.I(bitmap.Width)).Append("\r\n");
        sb.Append("^LL").Append(DriverText.I(bitmap.Height)).Append("\r\n");
        sb.Append("^LH0,0\r\n");
        // Density is doubled to fit ~SD's 0..30 range and zero-padded to two digits: 3 gives "06",
        // 8 gives "16", and 20 gives 40, clamped to 30.
        sb.Append("~SD").Append(DriverText.I(Math.Clamp(opts.Density * 2, 0, 30)).PadLeft(2, '0')).Append("\r\n");
        sb.Append("^PR").Append(DriverText.I(Math.Clamp(opts.Speed, 1, 14))).Append("\r\n");
        // ZPL prints a dot for each set bit, which is the reverse of the TSPL packing.
        var rows = bitmap.PackRows(invert: false);
        // ^GFA takes the total byte count twice, then the bytes per row, then the data as hex.
        // Each byte becomes two characters, so 48 bytes per row over 400 rows is declared as
        // 19200.
        sb.Append("^FO0,0^GFA,").Append(DriverText.I(rows.Length)).Append(',').Append(DriverText.I(rows.Length)).Append(',').Append(DriverText.I(bitmap.RowBytes)).Append(',').Append(DriverText.Hex(rows)).Append("^FS\r\n");
        if (!image.CodesDrawn)
        {
            foreach (var code in image.Codes)
            {
                if (code is PlacedLinear linear)
                {
                    string hri = linear.Hri ? "Y" : "N";
                    // EAN-13, EAN-8 and UPC-A pass through EscPosDriver.Take with 12, 7 and 11,
                    // their digit counts without the check digit; Code 128 gets the value
                    // unchanged.
                    var (cmd, data) = linear.Code.Symbology switch
                    {
                        Symbology.Ean13 => ($"^BEN,{DriverText.I(linear.BarHeight)},{hri},N", EscPosDriver.Take(linear.Code.Value, 12)),
                        Symbology.Ean8 => ($"^B8N,{DriverText.I(linear.BarHeight)},{hri},N", EscPosDriver.Take(linear.Code.Value, 7)),
                        Symbology.Upca => ($"^BUN,{DriverText.I(linear.BarHeight)},{hri},N,Y", EscPosDriver.Take(linear.Code.Value, 11)),
                        _ => ($"^BCN,{DriverText.I(linear.BarHeight)},{hri},N,N", linear.Code.Value),
                    };
                    // ^BY must come before the barcode command, since it sets the module width
                    // that command uses.
                    sb.Append("^FO").Append(DriverText.I(linear.X)).Append(',').Append(DriverText.I(linear.Y)).Append("^BY").Append(DriverText.I(linear.ModuleDots)).Append(cmd).Append("^FD").Append(Fd(data)).Append("^FS\r\n");
                    continue;
                }
                if (code is PlacedQr q)
                {
                    // ^BQN,2 selects QR model 2, with magnification clamped to 1..10. The "MA,"
                    // prefix in the field data sets error correction M and automatic input mode.
                    sb.Append("^FO").Append(DriverText.I(q.X)).Append(',').Append(DriverText.I(q.Y)).Append("^BQN,2,").Append(DriverText.I(Math.Clamp(q.ModuleDots, 1, 10))).Append("^FDMA,").Append(Fd(q.Qr.Value)).Append("^FS\r\n");
                }
            }
        }
        // A copy count below 1 still prints one label.
        sb.Append("^PQ").Append(DriverText.I(Math.Max(copies, 1))).Append("\r\n");
        sb.Append("^XZ\r\n");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// ^ and ~ inside field data would start a new command, so each one becomes a space.
    /// </summary>
    static string Fd(string s) => s.Replace('^', ' ').Replace('~', ' ');
}
