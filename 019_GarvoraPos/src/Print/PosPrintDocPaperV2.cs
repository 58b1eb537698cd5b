/*
 * Turns printable document content into paper lines and adapts them to a printer: MarkupRows and
 * CodeRows build PrintLine lists from markup text and codes, and Adapt then rewrites barcode lines
 * the printer cannot handle. When a symbology is not in the printer's list, CodeImage and CodePng
 * draw it with ZXing and Png1Bit writes it as a minimal 1-bit grayscale PNG. Be32 and Crc32 serve
 * the PNG chunk writer. WithFallbackMark and AutoDecide are small helpers around a whole document
 * and its auto-print setting.
 */
using System.Collections.ObjectModel;
using Garvora.Orders.Bill;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix.Encoder;

namespace Garvora.Pos.Print;

/// <summary>
/// Kağıt adaptörü: belge kurallarını (markup metni, kodlar) PrintLine[] satırlarına çevirir,
/// yazıcının desteklemediği barkodları PNG görsele dönüştürür.
/// </summary>
public static class PosPrintDocPaperV2
{
    /// <summary>Markup metnini kağıt satırlarına çevirir: çizgi → "rule",
    /// diğerleri hizalı (varsayılan ortada), kalın ve büyük (boyut 2) metin satırı.</summary>
    public static IReadOnlyList<PrintLine> MarkupRows(IReadOnlyList<string> text)
    {
        var rowsL = new List<PrintLine>();
        // A null result from MarkupLines counts as no lines, so the method returns an empty
        // read-only list instead of failing.
        rowsL.AddRange((PosPrintDocsV2.MarkupLines(string.Join("\n", text), true, null) ?? Array.Empty<PrintMarkupLine>())
            .Select(m => m.Rule
                ? new PrintLine("rule", null, null, false, null)
                : new PrintLine(null, m.Text, m.Align ?? "center", m.Bold, m.Big ? 2 : null)));
        return new ReadOnlyCollection<PrintLine>(rowsL);
    }

    /// <summary>Verilen yerdeki kodların satırları; açılamayan (draw=false) kodlar
    /// atlanır. Kodun altında varsa açıklama metni satırı eklenir.</summary>
    public static IReadOnlyList<PrintLine> CodeRows(IReadOnlyList<PrintCode> codes, string place, PrintCodeVars vars)
    {
        var rowsL = new List<PrintLine>();
        foreach (var code in codes)
            if (code.Place == place)
            {
                // A null expansion means the code is not drawn, and no caption row is added for it
                // either.
                var ex = PosPrintDocsV2.ExpandCode(code, vars);
                if (ex == null) continue; // draw=false
                var align = ex.Align ?? "center";
                // The size letter only sets module and bar height for linear codes; qr and
                // datamatrix rows below take the module from the expanded code instead. Any size
                // other than "s" or "l" leaves both null.
                var (module, barHeight) = code.Size switch
                {
                    "s" => (2, 48),
                    "l" => (4, 120),
                    _ => ((int?)null, (int?)null),
                };
                switch (ex.Kind)
                {
                    case "qr":
                        rowsL.Add(new PrintLine("qr", null, align, false, null, Code: ex.Data, Module: ex.Module));
                        break;
                    case "code128":
                        // A code128 row gets no Symbology, so Adapt treats it as supported on
                        // every printer.
                        rowsL.Add(new PrintLine("barcode", null, align, false, null, Code: ex.Data, Module: module) { BarHeight = barHeight });
                        break;
                    case "datamatrix":
                        rowsL.Add(new PrintLine("barcode", null, align, false, null, Code: ex.Data, Module: ex.Module)
                        {
                            Symbology = "datamatrix",
                        });
                        break;
                    default:
                        rowsL.Add(new PrintLine("barcode", null, align, false, null, Code: ex.Data, Module: module)
                        {
                            Symbology = ex.Kind,
                            BarHeight = barHeight,
                        });
                        break;
                }
                // The caption row follows its code and uses the same alignment.
                if (ex.Caption != null) rowsL.Add(new PrintLine(null, ex.Caption, align, false));
            }
        return rowsL;
    }

    /// <summary>Yedek baskı işareti: ortalı, kalın "*** ... ***" satırı (metin katalogdan, dile göre).</summary>
    public static PrintLine FallbackMark(string locale)
        => new PrintLine(null, "*** " + PosPrintDocsV2.Catalog.PaperText("fallbackMark", locale) + " ***", "center", true);

    /// <summary>Belgenin başına yedek baskı işaretini ekler; ilk satır "feed" ise onun ardına.</summary>
    public static PrintDocument WithFallbackMark(PrintDocument doc, string locale)
    {
        var lines = doc.Lines.ToList();
        // The mark goes at index 1 only when a leading "feed" line exists; an empty document gets
        // the mark as its only line.
        lines.Insert(lines.Count > 0 && lines[0].Type == "feed" ? 1 : 0, FallbackMark(locale));
        // ToList copied the lines, so the incoming document's list is not changed.
        return doc with { Lines = lines };
    }

    /// <summary>Belgenin otomatik-baskı bayrağına ve olaya göre karar.</summary>
    public static PrintDocAutoDecision AutoDecide(PrintDocApplied ap, PrintDocAutoEvent ev)
        => PosPrintDocsV2.Decide(ap.Auto, ap.AutoWhen, ev);

    /// <summary>Satırları yazıcı yeteneklerine uyarlar: desteklenmeyen semboloji → görsel
    /// (olmazsa düz metin); boyut desteklemeyen yazıcıda <c>module</c>/<c>barHeight</c> kaldırılır.
    /// <c>code128</c> her yazıcıda desteklenir sayılır.</summary>
    public static IReadOnlyList<PrintLine> Adapt(IReadOnlyList<PrintLine> lines, PrintDocPrinterCaps caps)
    {
        // With null caps the symbology list is empty and sizing is off, so every non-code128
        // barcode is turned into an image.
        var sym = caps?.Symbologies ?? Array.Empty<string>();
        var sized = caps?.BarcodeSize ?? false;
        var outL = new List<PrintLine>(lines.Count);
        foreach (var ln0 in lines)
        {
            var ln = ln0;
            if (ln.Type == "barcode")
            {
                // "code128" is mapped to null here so it is never looked up in the printer's list.
                var sy = ln.Symbology is { } s && s != "code128" ? s : null;
                if (sy != null && !sym.Contains(sy))
                {
                    // If no image can be drawn, the line becomes plain text carrying the code
                    // data, so the content is still printed.
                    ln = CodeImage(sy, ln.Code ?? "", ln.Module, ln.BarHeight, ln.Align)
                        ?? new PrintLine(null, ln.Code, ln.Align);
                }
                else if (!sized && (ln.Module != null || ln.BarHeight != null))
                {
                    // This branch is reached only for supported symbologies, including code128, on
                    // a printer without barcode sizing.
                    ln = ln with { Module = null, BarHeight = null };
                }
            }
            outL.Add(ln);
        }
        return outL;
    }

    /// <summary>ean13 | ean8 | code39 | datamatrix | code128 → image/png satırı, üretilemezse null.</summary>
    public static PrintLine? CodeImage(string symbology, string data, int? module, int? barHeight, string? align)
    {
        var png = CodePng(symbology, data, module, barHeight);
        if (png == null)
        {
            return null;
        }

        // The PNG travels inline as a base64 data URI in the line's Image field.
        return new PrintLine("image", null, align ?? "center", false, Image: "data:image/png;base64," + png);
    }

    /// <summary>ZXing ile kodu 1-bit siyah-beyaz PNG'ye (base64) çizer; desteklenmeyen
    /// semboloji ya da kodlama hatasında null.
    /// Doğrusal kodlar: modül 1..8 (varsayılan 2), yan boşluk 10 modül, yükseklik
    /// barHeight (1..255, varsayılan 80 px).
    /// Datamatrix (kare): modül 1..8 (varsayılan 4), her yanda 2 modül boşluk.</summary>
    public static string? CodePng(string symbology, string data, int? module, int? barHeight)
    {
        var fmt = symbology switch
        {
            "ean13" => BarcodeFormat.EAN_13,
            "ean8" => BarcodeFormat.EAN_8,
            "code39" => BarcodeFormat.CODE_39,
            "datamatrix" => BarcodeFormat.DATA_MATRIX,
            "code128" => BarcodeFormat.CODE_128,
            _ => (BarcodeFormat?)null,
        };
        if (fmt == null)
        {
            return null;
        }

        BitMatrix m;
        var dm = fmt == BarcodeFormat.DATA_MATRIX;
        // ZXing's own margin is set to zero because the quiet zone is added by hand below: 10
        // modules for linear codes, 2 for datamatrix.
        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 };
        if (dm)
        {
            hints[EncodeHintType.DATA_MATRIX_SHAPE] = SymbolShapeHint.FORCE_SQUARE;
        }

        try
        {
            // Width and height 0 ask for the smallest matrix. Any encoding exception, for example
            // data the format rejects, yields null.
            m = new MultiFormatWriter().encode(data, fmt.Value, 0, 0, hints);
        }
        catch
        {
            return null;
        }

        if (m == null || m.Width == 0)
        {
            return null;
        }

        var linear = !dm;
        // Example: a linear matrix 67 wide with the default module 2 gives w = (67 + 20) * 2 = 174
        // and h = 80. A datamatrix 10x10 with module 4 gives w = h = (10 + 4) * 4 = 56.
        int mod = Math.Clamp(module ?? (linear ? 2 : 4), 1, 8), margin = linear ? 10 : 2;
        int w = (m.Width + margin * 2) * mod,
            h = linear ? Math.Clamp(barHeight ?? 80, 1, 255) : (m.Height + margin * 2) * mod;
        var black = new bool[h, w];
        for (int y = 0; y < h; y++)
        {
            // Linear codes are read only from matrix row 0, so each column is stretched to the
            // full height h. For datamatrix, y = 7 with module 4 gives srcY = 1 - 2 = -1, a margin
            // row that stays white.
            int srcY = linear ? 0 : y / mod - margin;
            if (!linear && (srcY < 0 || srcY >= m.Height))
            {
                continue;
            }

            for (int x = 0; x < w; x++)
            {
                // With module 2 and margin 10, x = 25 maps to srcX = 12 - 10 = 2. x = 19 maps to
                // -1 and is left white.
                int srcX = x / mod - margin;
                if (srcX < 0 || srcX >= m.Width)
                {
                    continue;
                }

                black[y, x] = m[srcX, srcY];
            }
        }

        return Convert.ToBase64String(Png1Bit(black, w, h));
    }

    /// <summary>1-bit gri tonlu PNG: her satır filtre baytı (0) + paketli bitler, tek IDAT. Bit 0 = siyah, 1 = beyaz.</summary>
    internal static byte[] Png1Bit(bool[,] black, int w, int h)
    {
        // Example: w = 174 needs 22 bytes per row (176 bits). Each raw row is 23 bytes, the first
        // being the filter byte, which stays 0.
        int packedRow = (w + 7) / 8;
        var raw = new byte[h * (packedRow + 1)];
        for (int y = 0; y < h; y++)
        {
            int off = y * (packedRow + 1);
            // Padding bits past w, here bits 174 and 175, are set to 1 so they print white.
            for (int xBit = 0; xBit < packedRow * 8; xBit++)
                if (xBit >= w || !black[y, xBit])
                    raw[off + 1 + xBit / 8] |= (byte)(0x80 >> (xBit % 8));
        }
        using var z = new System.IO.MemoryStream();
        // leaveOpen is true, and the inner using must end before z.ToArray so the compressor
        // flushes its data into z.
        using (var def = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.SmallestSize, true))
            def.Write(raw, 0, raw.Length);
        using var out_ = new System.IO.MemoryStream();
        out_.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

        // Each chunk is a big-endian length, the type name, the data, and a CRC taken over type
        // and data together.
        void Chunk(string type, byte[] data)
        {
            out_.Write(Be32(data.Length));
            var nameB = System.Text.Encoding.ASCII.GetBytes(type);
            out_.Write(nameB); out_.Write(data); out_.Write(Be32((int)Crc32(nameB, data)));
        }

        var ihdr = new byte[13];
        {
            var wB = Be32(w);
            wB.CopyTo(ihdr, 0); var hB = Be32(h); hB.CopyTo(ihdr, 4);
            // Bit depth 1 and color type 0 (grayscale), with default compression, filter and no
            // interlace.
            ihdr[8] = 1; ihdr[9] = 0; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
        }
        Chunk("IHDR", ihdr);
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return out_.ToArray();
    }

    /// <summary>
    /// The unsigned shift keeps the sign bit from spreading, so a CRC cast to int is written back
    /// as its original four bytes.
    /// </summary>
    private static byte[] Be32(int v) => new[] { (byte)(v >>> 24), (byte)(v >>> 16), (byte)(v >>> 8), (byte)v };

    private static uint Crc32(byte[] a, byte[] b)
    {
        uint c = 0xFFFFFFFFu;
        // The type and data are hashed as one continuous stream with a bitwise, table-free loop.
        foreach (var blk in new[] { a, b })
            foreach (var d in blk)
            {
                c ^= d;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
        return c ^ 0xFFFFFFFFu;
    }
}

/// <summary>Belge düzeyinin wire adı (küçük harf: point/workspace/device) ve tersi.</summary>
public static class PrintDocLevels
{
    /// <summary>
    /// Any value other than Workspace or Device, including undefined enum values, is written as
    /// "point".
    /// </summary>
    public static string Wire(this PrintDocLevel l) => l switch { PrintDocLevel.Workspace => "workspace", PrintDocLevel.Device => "device", _ => "point" };

    /// <summary>
    /// Matching is case-sensitive. Unknown or differently cased strings give null.
    /// </summary>
    public static PrintDocLevel? Of(string wire) => wire switch { "point" => PrintDocLevel.Point, "workspace" => PrintDocLevel.Workspace, "device" => PrintDocLevel.Device, _ => null };
}
