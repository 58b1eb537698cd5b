/*
 * Turns a marking code string into a square Data Matrix module grid, using ZXing's symbol tables,
 * error correction and module placement. It builds the data codewords by hand, pads them to the
 * symbol's data capacity, and adds Reed-Solomon codewords. It then surrounds each data region with
 * its finder and timing borders.
 */
using ZXing.Datamatrix.Encoder;

namespace Garvora.Tsd.Marking;

/// <summary>
/// Data Matrix для печати КМ: GS1-форма с ведущим FNC1, только квадратные символы.
/// </summary>
public static class MarkingDataMatrix
{
    private const int Fnc1 = 232;
    private const int Pad = 129;

    /// <summary>Матрица модулей (<c>true</c> — тёмный), строки сверху; ASCII 1:1 (кодовое слово = символ + 1),
    /// GS (29) — FNC1, подряд стоящие цифры — сдвоенным кодом 130..229. <c>null</c>, если в коде есть
    /// символ вне ASCII или подходящего размера символа нет.</summary>
    public static bool[][]? Encode(string code)
    {
        var cw = new List<int> { Fnc1 };
        for (var i = 0; i < code.Length; i++)
        {
            var c = code[i];
            if (c == '\u001D')
                cw.Add(Fnc1);
            else if (char.IsAsciiDigit(c) && i + 1 < code.Length && char.IsAsciiDigit(code[i + 1]))
            {
                // For example, the pair "01" gives 130 + 0·10 + 1 = 131, and the index skips the
                // second digit.
                cw.Add(130 + (c - '0') * 10 + (code[i + 1] - '0'));
                i++;
            }
            else if (c <= 127)
                cw.Add(c + 1);
            else
                return null;
        }
        SymbolInfo? info;
        try
        {
            // A symbol lookup that throws or returns null means no square symbol fits this many
            // codewords, so the method returns null.
            info = SymbolInfo.lookup(cw.Count, SymbolShapeHint.FORCE_SQUARE);
        }
        catch (ArgumentException)
        {
            return null;
        }
        if (info is null)
            return null;
        // Заполнение по ISO/IEC 16022: первый PAD — 129, дальше 253-рандомизация по позиции.
        var dataCodewords = cw.Count;
        // Data capacity is the total codewords minus the error codewords of all interleaved
        // blocks.
        var capacity = info.getCodewordCount() - info.getInterleavedBlockCount()
                                               * info.getErrorLengthForInterleavedBlock(1);
        while (cw.Count < capacity)
            if (cw.Count == dataCodewords)
                cw.Add(Pad);
            else
            {
                // Precedence gives 129 + (149·(n+1) mod 253) + 1. For example, at n = 5: 894 mod
                // 253 = 135, so the sum is 265, which exceeds 254, giving 11.
                var pad = Pad + 149 * (cw.Count + 1) % 253 + 1;
                cw.Add(pad <= 254 ? pad : pad - 254);
            }
        var data = ErrorCorrection.encodeECC200(new string(cw.Select(x => (char)x).ToArray()), info);
        var placement = new DefaultPlacement(data, info.getSymbolDataWidth(), info.getSymbolDataHeight());
        placement.place();
        var width = info.getSymbolWidth();
        var height = info.getSymbolHeight();
        var matrix = new bool[height][];
        for (var i = 0; i < height; i++)
            matrix[i] = new bool[width];
        var row = 0;
        for (var r = 0; r < info.getSymbolDataHeight(); r++)
        {
            // Each data region gets a top row of alternating modules, a solid left column, an
            // alternating right column and a solid bottom row. The output row and column counters
            // therefore run ahead of r and c.
            if (r % info.matrixHeight == 0)
            {
                for (var x = 0; x < width; x++)
                    matrix[row][x] = x % 2 == 0;
                row++;
            }
            var column = 0;
            for (var c = 0; c < info.getSymbolDataWidth(); c++)
            {
                if (c % info.matrixWidth == 0)
                    matrix[row][column++] = true;
                matrix[row][column++] = placement.getBit(c, r);
                if (c % info.matrixWidth == info.matrixWidth - 1)
                    matrix[row][column++] = r % 2 == 0;
            }
            row++;
            if (r % info.matrixHeight == info.matrixHeight - 1)
            {
                for (var x = 0; x < width; x++)
                    matrix[row][x] = true;
                row++;
            }
        }
        return matrix;
    }
}
