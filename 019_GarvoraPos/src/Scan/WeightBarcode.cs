using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Scan;

/// <summary>
/// A weight-embedded EAN-13 — the barcode a price-labelling balance
/// prints for a weighed item.
/// </summary>
public sealed record WeightBarcode(string Plu, int Grams)
{
    /// <summary>
    /// Decode accepts only this two-digit prefix, while IsWeightedEan13 accepts any code that
    /// starts with 2.
    /// </summary>
    private const string Prefix = "20";

    private static readonly Regex Re12Digits = new(@"\A[0-9]{12}\z", RegexOptions.Compiled);
    private static readonly Regex Re13Digits = new(@"\A[0-9]{13}\z", RegexOptions.Compiled);
    private static readonly Regex RePlu = new(@"\A[0-9]{1,5}\z", RegexOptions.Compiled);
    private static readonly Regex ReWeightedEan13 = new(@"\A2[0-9]{12}\z", RegexOptions.Compiled);

    /// <summary>
    /// True when the code is 13 digits starting with 2 (the in-store,
    /// weight-embedded range); the check digit is not verified here.
    /// </summary>
    public static bool IsWeightedEan13(string code)
    {
        return ReWeightedEan13.IsMatch(code);
    }

    /// <summary>EAN-13 check digit over 12 digits.</summary>
    public static char Ean13CheckDigit(string digits12)
    {
        if (!Re12Digits.IsMatch(digits12))
        {
            throw new ArgumentException(
                $"ean13CheckDigit: expected exactly 12 digits, got \"{digits12}\"",
                nameof(digits12));
        }
        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            var d = digits12[i] - '0';
            // Even indexes weigh 1 and odd indexes weigh 3. For "200004201250" the sum is 28, so
            // the check digit is 2.
            sum += i % 2 == 0 ? d : d * 3;
        }
        // The outer modulo turns a sum that is already a multiple of 10 into '0' instead of 10.
        return (char)('0' + (10 - sum % 10) % 10);
    }

    /// <summary>
    /// The trimmed plu must match 1–5 digits (padded to 5 left); grams must be an
    /// integer in [0, 99999] (padded to 5 left).
    /// </summary>
    public static string Encode(string plu, int grams)
    {
        var pluTrimmed = KotlinText.Trim(plu);
        if (!RePlu.IsMatch(pluTrimmed))
        {
            throw new ArgumentException(
                $"encodeWeightBarcode: plu must be 1-5 digits, got \"{plu}\"", nameof(plu));
        }
        if (grams is < 0 or > 99999)
        {
            throw new ArgumentException(
                $"encodeWeightBarcode: grams must be an integer in [0, 99999], got {grams}", nameof(grams));
        }
        // The layout is "20", then the 5-digit plu, then 5-digit grams. Plu "42" with 1250 g gives
        // "200004201250", which encodes as "2000042012502".
        var plu12 = Prefix + pluTrimmed.PadLeft(5, '0')
                  + grams.ToString(CultureInfo.InvariantCulture).PadLeft(5, '0');
        return plu12 + Ean13CheckDigit(plu12);
    }

    /// <summary>Decode 13-digit candidates; null unless an EAN-13 weight barcode.</summary>
    public static WeightBarcode? Decode(string code)
    {
        if (!Re13Digits.IsMatch(code))
        {
            return null;
        }
        if (!code.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        // code[..12] is already known to be digits, so a wrong check digit yields null rather than
        // an exception.
        if (Ean13CheckDigit(code[..12]) != code[12])
        {
            return null;
        }
        // Plu keeps its zero padding, so decoding Encode("42", …) gives "00042".
        return new WeightBarcode(
            Plu: code.Substring(2, 5),
            Grams: int.Parse(code.Substring(7, 5), CultureInfo.InvariantCulture));
    }
}
