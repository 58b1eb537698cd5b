using System.Globalization;

namespace Garvora.Pos.Scale;

/// <summary>Pure helpers for the POS weigh dialog: digit-by-digit input and the printed label,
/// kept out of the window so they can be tested headless.</summary>
public static class PosWeighInput
{
    /// <summary>Sanity cap on the typed weight (kg).</summary>
    public const double MaxKg = 999.999;

    /// <summary>Parses the typed kg ('.' or ',' decimal), rounded to 3 dp; null unless
    /// &gt; 0 and &lt;= <see cref="MaxKg"/>.</summary>
    public static double? ParseKg(string? text)
    {
        // Comma becomes a dot so "1,5" parses as 1.5 under the invariant culture.
        string s = (text ?? "").Trim().Replace(',', '.');
        if (s.Length == 0) return null;
        if (!double.TryParse(
            s,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double v))
            return null;
        // Also rejects NaN and infinity, which the invariant parse accepts.
        if (!double.IsFinite(v) || v <= 0) return null;
        double kg = RoundKg(v);
        // Checked again after rounding: 0.0004 rounds to 0 and 999.9996 to 1000, and both are
        // refused.
        return kg > 0 && kg <= MaxKg ? kg : null;
    }

    public static double RoundKg(double v) => Math.Round(v * 1000, MidpointRounding.AwayFromZero) / 1000;

    /// <summary>One digit key / decimal. The text keeps at most 3 decimals and 3 whole digits:
    /// "back" trims, the first "dot" appends "." (forcing "0." on empty), a digit is refused
    /// when it would be a 4th whole digit or a 4th decimal. Always invariant.</summary>
    public static string Press(string? text, string key)
    {
        string s = (text ?? "").Replace(',', '.');
        switch (key)
        {
            case "back": return s.Length > 0 ? s[..^1] : s;
            case "dot": return s.Contains('.') ? s : s == "" ? "0." : s + ".";
        }

        if (key.Length != 1 || !char.IsAsciiDigit(key[0])) return s;
        int dot = s.IndexOf('.');
        // After a dot, at most three decimals are kept: "1.250" refuses a further digit.
        if (dot >= 0) return s.Length - dot - 1 < 3 ? s + key : s;
        // A lone "0" is replaced, so "0" then "5" gives "5", not "05".
        if (s == "0") return key;
        return s.Length < 3 ? s + key : s;
    }

    /// <summary>The kg as text for the input box, rounded to grams with trailing zeros trimmed
    /// (2 -> "2", 1.25 -> "1.25"); "" when not positive.</summary>
    public static string TextOf(double kg)
    {
        // Rounded to whole grams first; zero or negative grams give an empty box.
        long g = (long) Math.Round(kg * 1000, MidpointRounding.AwayFromZero);
        if (g <= 0) return "";
        // Pads to three digits before trimming: 2005 g gives "005" and "2.005"; 1250 g gives "25"
        // and "1.25".
        string frac = (g % 1000).ToString("000", CultureInfo.InvariantCulture).TrimEnd('0');
        return frac.Length == 0
            ? (g / 1000).ToString(CultureInfo.InvariantCulture)
            : $"{g / 1000}.{frac}";
    }

    /// <summary>Scale grams as the printed kg label, e.g. 1250 -> "1.250 kg".</summary>
    public static string Display(int grams) => (grams / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + " kg";

    /// <summary>line total = kg × price/kg, rounded to cents.</summary>
    public static double Total(double kg, double pricePerKg)
        => Math.Round(kg * pricePerKg * 100, MidpointRounding.AwayFromZero) / 100;
}
