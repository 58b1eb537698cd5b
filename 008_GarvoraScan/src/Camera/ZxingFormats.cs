using Garvora.Scan.Classify;
using ZXing;

namespace Garvora.Scan.Camera;

/// <summary>
/// The pure ZXing→engine bridges: which <see cref="BarcodeFormat"/>s the decoder is tuned to, how a
/// format maps onto the engine's symbology axis, and how a ZXing <see cref="Result"/> becomes decoded
/// text. No ZXing state here — pure functions so the rules are unit-testable without standing up a decoder.
/// </summary>
public static class ZxingFormats
{
    /// <summary>
    /// Replaced with GS (0x1D) in GS1 DataMatrix text.
    /// </summary>
    private const char EscChar = '\u001B';

    /// <summary>What a terminal plausibly carries: the 2D symbologies plus the classic 1D set. Pinning the
    /// decoder to these (rather than every format) keeps the scan path light and makes a miss cheaper.</summary>
    public static readonly IReadOnlyList<BarcodeFormat> TsdFormats =
    [
        BarcodeFormat.QR_CODE, BarcodeFormat.DATA_MATRIX,
        BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E,
        BarcodeFormat.ITF, BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.CODE_93,
        BarcodeFormat.CODABAR,
        BarcodeFormat.RSS_14, BarcodeFormat.RSS_EXPANDED,
    ];

    /// <summary>Engine symbology for a ZXing format.</summary>
    public static ScanSymbology Symbology(BarcodeFormat format) => format switch
    {
        BarcodeFormat.QR_CODE => ScanSymbology.Qr,
        BarcodeFormat.DATA_MATRIX => ScanSymbology.DataMatrix,
        BarcodeFormat.AZTEC => ScanSymbology.Aztec,
        BarcodeFormat.EAN_13 => ScanSymbology.Ean13,
        BarcodeFormat.EAN_8 => ScanSymbology.Ean8,
        BarcodeFormat.UPC_A => ScanSymbology.UpcA,
        BarcodeFormat.UPC_E => ScanSymbology.UpcE,
        BarcodeFormat.ITF => ScanSymbology.Itf,
        BarcodeFormat.CODE_128 => ScanSymbology.Code128,
        BarcodeFormat.CODE_39 => ScanSymbology.Code39,
        BarcodeFormat.CODE_93 => ScanSymbology.Code93,
        BarcodeFormat.CODABAR => ScanSymbology.Codabar,
        BarcodeFormat.PDF_417 => ScanSymbology.Pdf417,
        BarcodeFormat.RSS_14 or BarcodeFormat.RSS_EXPANDED => ScanSymbology.Gs1DataBar,
        _ => ScanSymbology.Unknown,
    };

    /// <summary>
    /// Decoded text + symbology for one ZXing result:
    /// <list type="bullet">
    /// <item>AIM symbology identifier present → a leading copy of it is stripped from the text; when it says
    /// GS1 the symbology flips to the GS1 variant.</item>
    /// <item>GS1 DataMatrix → every ESC (0x1B) becomes GS (0x1D).</item>
    /// </list>
    /// </summary>
    public static (string Raw, ScanSymbology Symbology) FromResult(Result r)
    {
        // A null Text becomes empty, and the decoder then drops the result.
        string raw = r.Text ?? "";
        ScanSymbology sym = Symbology(r.BarcodeFormat);

        if (r.ResultMetadata is { } meta
            && meta.TryGetValue(ResultMetadataType.SYMBOLOGY_IDENTIFIER, out var idObj)
            && idObj is string ids
            && ids.Length == 3
            && ScanClassifier.Aim.TryGetValue(ids, out var aimSym))
        {
            // The AIM identifier can upgrade the symbology to a GS1 variant but never changes a
            // GS1 format into a plain one.
            if (ScanClassifier.IsGs1Symbology(aimSym))
                sym = aimSym;
            // The identifier is stripped only when it really leads the text; an identifier
            // reported only in metadata leaves the text unchanged.
            if (raw.StartsWith(ids, StringComparison.Ordinal))
                raw = raw[3..];                     // strip the AIM identifier
        }

        // This runs after the AIM step, so the replacement applies only when the identifier marked
        // the code as GS1 DataMatrix.
        if (sym == ScanSymbology.Gs1DataMatrix)
            raw = raw.Replace(EscChar, '\u001D');   // ESC → GS

        return (raw, sym);
    }
}
