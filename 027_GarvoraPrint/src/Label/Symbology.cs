/*
 * Names the barcode encodings: Auto plus five fixed symbologies.
 */
namespace Garvora.Print.Label;

/// Barcode encoding.
public enum Symbology
{
    Auto,
    Code128,
    Ean13,
    Ean8,
    Upca,
    Qr
}
