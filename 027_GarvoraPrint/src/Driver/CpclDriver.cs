using System.Text;
using Garvora.Print.Label;
using Garvora.Print.Render;

namespace Garvora.Print.Driver;

/// <summary>CPCL encoder: the label bitmap as an EG graphic, plus native barcodes and QR codes unless they are already drawn into the bitmap.</summary>
public sealed class CpclDriver : ILabelDriver
{
    public static readonly CpclDriver Instance = new();
    public PrinterLanguage Language => PrinterLanguage.Cpcl;

    public byte[] Encode(LabelImage image, int copies, PrinterOptions opts)
    {
        var bm = image.Bitmap;
        var sb = new StringBuilder();

        // ! offset 200dpi 200dpi height quantity
        sb.Append("! 0 200 200 ").Append(DriverText.I(bm.Height)).Append(' ').Append(DriverText.I(Math.Max(copies, 1))).Append("\r\n");
        // Page width in dots equals the bitmap width, so the EG graphic fills the label.
        sb.Append("PAGE-WIDTH ").Append(DriverText.I(bm.Width)).Append("\r\n");

        // EG = Extended Graphics: raw row-major, 1bpp, 1=black
        sb.Append("EG ").Append(DriverText.I(bm.RowBytes)).Append(' ').Append(DriverText.I(bm.Height))
          .Append(" 0 0 ").Append(DriverText.Hex(bm.PackRows())).Append("\r\n");

        // When the codes are already in the bitmap, emitting them again would print each barcode
        // and QR code twice over the graphic.
        if (!image.CodesDrawn)
        {
            foreach (var p in image.Codes)
            {
                if (p is PlacedLinear li)
                {
                    // human-readable text under the bars is switched on only around this barcode
                    string type = li.Code.Symbology switch
                    {
                        Symbology.Ean13 => "EAN13",
                        Symbology.Ean8 => "EAN8",
                        Symbology.Upca => "UPCA",
                        _ => "128",
                    };
                    // The value is cut to 12, 7 or 11 characters, so a full 13-digit EAN-13 loses
                    // its last digit; shorter values pass unchanged, and Code 128 data is sent
                    // whole.
                    string data = li.Code.Symbology switch
                    {
                        Symbology.Ean13 => EscPosDriver.Take(li.Code.Value, 12),
                        Symbology.Ean8 => EscPosDriver.Take(li.Code.Value, 7),
                        Symbology.Upca => EscPosDriver.Take(li.Code.Value, 11),
                        _ => li.Code.Value,
                    };
                    // Text under the bars is switched off again right after this barcode, so it
                    // never carries over to the next one.
                    if (li.Hri) sb.Append("BARCODE-TEXT 7 0 5\r\n");
                    sb.Append("BARCODE ").Append(type).Append(' ').Append(DriverText.I(li.ModuleDots)).Append(" 1 ")
                      .Append(DriverText.I(li.BarHeight)).Append(' ').Append(DriverText.I(li.X)).Append(' ').Append(DriverText.I(li.Y))
                      .Append(' ').Append(data).Append("\r\n");
                    if (li.Hri) sb.Append("BARCODE-TEXT OFF\r\n");
                }
                else if (p is PlacedQr q)
                {
                    // The module size is kept within 1 to 32, and the QR value follows the "MA,"
                    // prefix exactly as given.
                    sb.Append("B QR ").Append(DriverText.I(q.X)).Append(' ').Append(DriverText.I(q.Y))
                      .Append(" M 2 U ").Append(DriverText.I(Math.Clamp(q.ModuleDots, 1, 32))).Append("\r\n")
                      .Append("MA,").Append(q.Qr.Value).Append("\r\n")
                      .Append("ENDQR\r\n");
                }
            }
        }

        // FORM has to come before PRINT, because PRINT ends the job.
        sb.Append("FORM\r\n"); // feed to the next label
        sb.Append("PRINT\r\n"); // print and end the job
        // Commands and hex are ASCII, so UTF-8 changes only the bytes of non-ASCII barcode or QR
        // values.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
