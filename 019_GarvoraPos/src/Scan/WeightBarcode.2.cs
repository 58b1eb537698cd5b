using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Scan;

/// <summary>
/// An embedded-weight "price-look-up" barcode from a loose-weight scale
/// (Component #11). Ported byte-for-byte from WeightBarcode.kt.
///
/// Format (the most common in-store EAN-13 weight encoding):
///
///     20 PPPPP WWWWW C
///     ^^^^^^^^ \____/ ^
///     prefix    plu   weight-in-grams (5 digits = up to 99.999 kg)  EAN-13 check
///
/// 2 + 5 + 5 = 12 data digits + 1 check digit = 13 total. The leading "20"
/// is the GS1 restricted-circulation prefix in-store scales (Dymo 460 et al.)
/// emit when configured for embedded weight; a scaled barcode's "lookup" IS
/// the embedded weight.
/// </summary>
public sealed partial record WeightBarcode(string Plu, int Grams)
{
    private const string Prefix = "20";

    /// <summary>
    /// GS1 EAN-13 check digit — same algorithm as Kotlin's ean13CheckDigit.
    /// From the leftmost digit moving right, alternately apply ×1, ×3, ×1,
    /// ×3 … ; check digit makes the total a multiple of 10.
    /// Preconditions: digits12 is exactly 12 digits.
    /// </summary>
    public static char Ean13CheckDigit(string digits12)
    {
        // Also rejects null input by throwing, since a regex match on null throws; non-ASCII
        // digits never pass because the class is [0-9], not \d.
        if (!Re12Digits().IsMatch(digits12))
            throw new ArgumentException(
                $"ean13CheckDigit: expected exactly 12 digits, got \"{digits12}\"",
                nameof(digits12));

        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            // Index 0 is the leftmost digit and weighs 1, index 1 weighs 3, and so on.
            var d = digits12[i] - '0';
            sum += (i % 2 == 0) ? d : d * 3;
        }
        // The outer % 10 maps a sum already divisible by 10 to 0 rather than 10. Example: sum 87
        // gives (10 - 7) % 10 = 3; sum 90 gives 0.
        var check = (10 - sum % 10) % 10;
        return (char)('0' + check);
    }

    /// <summary>
    /// Builds a full 13-digit EAN-13 from the embedded PLU + grams. In
    /// production this comes from the scale at sale time; exposed for tests
    /// and any "can't-scan" fallback path. Throws ArgumentException on
    /// invalid inputs.
    /// </summary>
    public static string Encode(string plu, int grams)
    {
        // The raw plu is trimmed before validation, but the error message echoes the untrimmed
        // value.
        var pluClean = KotlinText.Trim(plu);
        if (!RePlu().IsMatch(pluClean))
            throw new ArgumentException(
                $"encodeWeightBarcode: plu must be 1-5 digits, got \"{plu}\"",
                nameof(plu));
        // 99999 is the largest value that fits the five-digit weight field; 100000 grams would
        // push the body past 12 digits.
        if (grams < 0 || grams > 99999)
            throw new ArgumentException(
                $"encodeWeightBarcode: grams must be an integer in [0, 99999], got {grams}",
                nameof(grams));

        // Kotlin's "%05d" — zero-pad to 5.
        var body = Prefix
                   + pluClean.PadLeft(5, '0')
                   + grams.ToString(CultureInfo.InvariantCulture).PadLeft(5, '0');
        // body is always 12 digits here: 2 prefix + 5 plu + 5 grams, so the check-digit call
        // cannot throw.
        var check = Ean13CheckDigit(body);
        return body + check;
    }

    /// <summary>
    /// Decodes a 13-digit scaled EAN-13 into its plu + grams.
    /// Returns null if code is not a well-formed, checksum-valid weight
    /// barcode — callers MUST treat null as "not a weight barcode" and
    /// proceed to ordinary EAN-13 handling.
    /// </summary>
    public static WeightBarcode? Decode(string code)
    {
        // Any length other than 13 or any non-digit means null, so ordinary non-numeric codes fall
        // through to regular handling.
        if (!Re13Digits().IsMatch(code)) return null;
        if (!code.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        // A bad check digit means a misread or scanner-bracket glitch — refuse
        // to synthesize a price rather than charge wrongly.
        if (Ean13CheckDigit(code[..12]) != code[12]) return null;

        // The plu keeps its leading zeros, so Decode(Encode("42", g)).Plu is "00042", not "42".
        var pluField = code.Substring(2, 5);
        // gramField is five ASCII digits, so the parse cannot fail or overflow.
        var gramField = code.Substring(7, 5);
        return new WeightBarcode(pluField,
            int.Parse(gramField, NumberStyles.None, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// True if a decoded 13-digit number uses the "20" restricted-circulation
    /// prefix — i.e. it's a candidate for weight-barcode treatment rather than
    /// an ordinary item UPC.
    /// </summary>
    public static bool IsWeightedEan13(string code) => ReWeightedEan13().IsMatch(code);

    [System.Text.RegularExpressions.GeneratedRegex(@"\A[0-9]{12}\z")] private static partial System.Text.RegularExpressions.Regex Re12Digits();
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[0-9]{13}\z")] private static partial System.Text.RegularExpressions.Regex Re13Digits();
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[0-9]{1,5}\z")] private static partial System.Text.RegularExpressions.Regex RePlu();
    /// <summary>
    /// Only checks the leading "2" and the length; unlike Decode it neither requires "20" nor
    /// verifies the check digit.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A2[0-9]{12}\z")] private static partial System.Text.RegularExpressions.Regex ReWeightedEan13();
}
