/*
 * Recognises alcohol excise-mark formats and plain product barcodes by regular expression.
 * Classify combines these with a caller-supplied marking-code test to sort a scanned string into
 * one kind.
 */
using System.Text.RegularExpressions;

namespace Garvora.Orders.RuSale;

/// ФСМ-марка алкоголя: формат определяется по шаблону, проверки в порядке
/// 150 символов → 68 символов → 40 цифр.
public static partial class RuFsmMark
{
    /// <summary>
    /// Matches exactly three digits that are not all zero; Nz8 below does the same for eight
    /// digits.
    /// </summary>
    private const string Nz3 =
        @"([1-9][0-9]{2}|[0-9]([1-9][0-9]|[0-9][1-9]))";
    private const string Nz8 =
        @"([1-9][0-9]{7}|[0-9]([1-9][0-9]{6}|[0-9]([1-9][0-9]{5}|[0-9]([1-9][0-9]{4}|[0-9]([1-9][0-9]{3}|[0-9]([1-9][0-9]{2}|[0-9]([1-9][0-9]|[0-9][1-9])))))))";
    /// <summary>
    /// The pieces add up to 150 characters: 3+3+8 digits, a month 01–12, two digits, 3 more digits,
    /// then 129 uppercase letters or digits.
    /// </summary>
    private static readonly Regex Fsm150 = new(
        "^" + Nz3 + "{2}" + Nz8
        + @"(0[1-9]|1[0-2])(1[8-9]|[2-9][0-9])([1-9][0-9]{2}|[0-9]([1-9][0-9]|[0-9][1-9]))[0-9A-Z]{129}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// 2+21+1+1+1+1+10+31 makes 68 characters, and letters may be either case.
    /// </summary>
    [GeneratedRegex(
        @"^[0-9][0-9][a-zA-Z0-9]{21}[0-9][0-1][0-9][0-3][0-9]{10}[a-zA-Z0-9]{31}$")]
    private static partial Regex Fsm68();
    [GeneratedRegex(@"^[0-9]{40}$")]
    private static partial Regex Digits40();
    [GeneratedRegex(@"^(?:[0-9]{8}|[0-9]{12,14})$")]
    private static partial Regex ProductBarcode();

    /// null — не ФСМ-марка.
    public static FsmMarkFormat? Parse(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (Fsm150.IsMatch(s)) return FsmMarkFormat.Fsm150;
        if (Fsm68().IsMatch(s)) return FsmMarkFormat.Fsm68;
        if (Digits40().IsMatch(s)) return FsmMarkFormat.Digits40;
        return null;
    }

    /// Штрихкод товара: 8 или 12–14 цифр.
    public static bool LooksLikeProductBarcode(string? raw) =>
        ProductBarcode().IsMatch((raw ?? "").Trim());

    public static RuAlcoholScanKind Classify(string? raw, Func<string, bool> looksLikeMarkingCode)
    {
        var t = (raw ?? "").Trim();
        if (t.Length == 0) return RuAlcoholScanKind.Unknown;
        // The caller's test runs first, so a string it accepts is Cz even if it also fits a mark
        // or a barcode.
        if (looksLikeMarkingCode(t)) return RuAlcoholScanKind.Cz;
        if (Parse(t).HasValue) return RuAlcoholScanKind.Fsm;
        if (LooksLikeProductBarcode(t)) return RuAlcoholScanKind.Barcode;
        return RuAlcoholScanKind.Unknown;
    }
}
