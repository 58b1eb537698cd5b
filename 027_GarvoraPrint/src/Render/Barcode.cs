/*
 * Turns text into barcode module data. Detect picks a linear symbology from the shape of the
 * value, and Linear encodes it through ZXing writers via Encode1D, retrying as Code128 when the
 * chosen format fails. Qr builds a square QR matrix with no quiet zone. LinearCode and QrMatrix
 * compare by content, so equal inputs give equal results.
 */
using System;
using System.Collections.Generic;
using Garvora.Print.Label;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Garvora.Print.Render;

/// <summary>
/// One row of bar modules, where true means a dark module; Width counts modules, not dots.
/// </summary>
public sealed class LinearCode : IEquatable<LinearCode>
{
    public LinearCode(Symbology symbology, string value, bool[] modules)
    {
        Symbology = symbology;
        Value = value;
        Modules = modules;
    }

    public Symbology Symbology { get; }
    public string Value { get; }
    public bool[] Modules { get; }

    public int Width => Modules.Length;

    public bool Equals(LinearCode? other) =>
        other is not null
        && Symbology == other.Symbology
        && Value == other.Value
        && Modules.AsSpan().SequenceEqual(other.Modules);

    public override bool Equals(object? obj) => Equals(obj as LinearCode);

    /// <summary>
    /// Hashes the module count rather than the array, which stays consistent with Equals since
    /// equal module sequences have equal lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Symbology, Value, Modules.Length);

    public string ModuleString()
    {
        var chars = new char[Modules.Length];
        for (int i = 0; i < Modules.Length; i++)
            chars[i] = Modules[i] ? '1' : '0';
        return new string(chars);
    }
}

public sealed class QrMatrix : IEquatable<QrMatrix>
{
    private readonly bool[] _bits;

    public QrMatrix(string value, int size, bool[] bits)
    {
        Value = value;
        Size = size;
        _bits = bits;
    }

    public string Value { get; }
    public int Size { get; }

    /// <summary>
    /// Bits are stored row-major, so (x, y) maps to index y * Size + x; with Size 21, (3, 2) reads
    /// index 45.
    /// </summary>
    public bool this[int x, int y] => _bits[y * Size + x];

    public bool Equals(QrMatrix? other) =>
        other is not null
        && Value == other.Value
        && Size == other.Size
        && _bits.AsSpan().SequenceEqual(other._bits);

    public override bool Equals(object? obj) => Equals(obj as QrMatrix);

    public override int GetHashCode() => HashCode.Combine(Value, Size);
}

public static class Barcodes
{
    public static Symbology Detect(string value)
    {
        bool digits = value.Length > 0;
        foreach (char c in value)
            if (c < '0' || c > '9') { digits = false; break; }

        // Only pure digit strings of 13, 12 or 8 characters get a retail symbology: '012345678905'
        // (12 digits) gives Upca, while '12AB' or 10 digits fall to Code128.
        if (digits && value.Length == 13) return Symbology.Ean13;
        if (digits && value.Length == 12) return Symbology.Upca;
        if (digits && value.Length == 8) return Symbology.Ean8;
        return Symbology.Code128;
    }

    public static LinearCode? Linear(string value, Symbology symbology = Symbology.Auto)
    {
        if (value.Length == 0) return null;
        // A Qr request cannot be drawn as a linear code, so it is treated like Auto and
        // redetected.
        Symbology sym =
            symbology == Symbology.Auto || symbology == Symbology.Qr ? Detect(value) : symbology;

        var code = Encode1D(value, sym);
        if (code is null)
        {
            // Code128 is already the fallback, so a failed Code128 encode has nothing left to try
            // and yields null.
            if (sym == Symbology.Code128) return null;
            code = Encode1D(value, Symbology.Code128);
        }
        return code;
    }

    internal static LinearCode? Encode1D(string value, Symbology sym)
    {
        try
        {
            // Writer exceptions are caught below and, like an empty result, turn into null so
            // Linear can fall back.
            bool[]? modules = sym switch
            {
                Symbology.Ean13 => new EAN13Writer().encode(value),
                Symbology.Ean8 => new EAN8Writer().encode(value),
                // UPC-A is EAN-13 with a leading zero.
                Symbology.Upca => new EAN13Writer().encode("0" + value),
                _ => new Code128Writer().encode(value),
            };

            if (modules is null || modules.Length == 0) return null;
            // Auto and Qr went through the Code128 writer in the switch default, so the stored
            // symbology names Code128 to match the modules.
            return new LinearCode(
                sym == Symbology.Auto || sym == Symbology.Qr ? Symbology.Code128 : sym, value, modules);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static QrMatrix? Qr(string value, ErrorCorrectionLevel? ecc = null)
    {
        if (value.Length == 0) return null;
        try
        {
            // MARGIN 0 removes the quiet zone, leaving spacing around the code to the caller;
            // error correction defaults to M.
            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.CHARACTER_SET] = "UTF-8",
                [EncodeHintType.MARGIN] = 0,
                [EncodeHintType.ERROR_CORRECTION] = ecc ?? ErrorCorrectionLevel.M,
            };
            var byteMatrix = Encoder.encode(value, ecc ?? ErrorCorrectionLevel.M, hints).Matrix;
            int size = byteMatrix.Width;
            var bits = new bool[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                bits[y * size + x] = byteMatrix[x, y] == 1;
            return new QrMatrix(value, size, bits);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
