using Garvora.Print.Render;

namespace Garvora.Print.Driver;

/// Specific printer protocol.
public enum PrinterLanguage
{
    /// ESC/POS — thermal receipt printers.
    EscPos,

    /// TSPL/TSPL2 — TSC, Xprinter, Argox and most low-end label printers.
    Tspl,

    /// ZPL/ZPL2 — Zebra.
    Zpl,

    /// CPCL — Zebra mobile label printers.
    Cpcl
}

/// Converts one label bitmap into printer language bytes.
public interface ILabelDriver
{
    /// <summary>
    /// Protocol produced by Encode.
    /// </summary>
    PrinterLanguage Language { get; }

    /// Encodes <paramref name="image"/> with the parameters from
    /// <paramref name="opts"/> for <paramref name="copies"/> copies.
    byte[] Encode(LabelImage image, int copies, PrinterOptions opts);
}
