using System.Text.RegularExpressions;
using Garvora.Orders.RuSale;

namespace Garvora.Pos.Scan;

/// <summary>
/// Разбор обязательных кодов маркировки (ГС1 DataMatrix) для стран, где товар требует маркировки.
///
/// Код начинается с <c>AI 01</c> — 14 цифр GTIN, затем <c>AI 21</c> — серийный номер.
/// За серийным номером может идти криптохвост, начинающийся с 91, 92 или 93, — либо через
/// разделитель <c>GS</c> (0x1D), либо сразу без разделителя.
/// </summary>
public static partial class RuMarking
{
    private const char Gs = '\u001D';

    /// <summary>Необязательный префикс символики перед <c>01&lt;14цифр&gt;21</c> (например
    /// <c>]d2</c>): символ <c>]</c> или <c>)</c> и затем 1-4 буквы или цифры.</summary>
    [GeneratedRegex(@"^[\])][A-Za-z0-9]{1,4}\z")]
    private static partial Regex ReSymbologyPrefix();

    [GeneratedRegex(@"^01[0-9]{14}21")]
    private static partial Regex ReMarkingHead();

    /// <summary>
    /// Singleline lets the rest group span line breaks.
    /// </summary>
    [GeneratedRegex(@"^01([0-9]{14})21(.*)$", RegexOptions.Singleline)]
    private static partial Regex ReMarkingFull();

    [GeneratedRegex(@"^(?:91|92|93)(.*)$", RegexOptions.Singleline)]
    private static partial Regex ReCryptoAiHead();

    /// <summary>
    /// The lazy serial group splits at the first 91, 92 or 93, so a serial containing one of these
    /// is cut there. The tail group needs at least one character, so a trailing bare 91 stays in
    /// the serial.
    /// </summary>
    [GeneratedRegex(@"^(.*?)(?:91|92|93)(.+)$", RegexOptions.Singleline)]
    private static partial Regex ReCryptoAiSplit();

    public static bool IsRuMarkingCountry(string country) => RuSaleGate.IsRuMarkingCountry(country);

    // Убирает необязательный префикс символики (1-5 символов перед первым "01"), если он
    // соответствует ReSymbologyPrefix.
    private static string StripSymbologyPrefix(string raw)
    {
        var i = raw.IndexOf("01", StringComparison.Ordinal);
        // Only 1 to 5 characters before the first "01" count as a prefix. A leading "01" (i == 0)
        // is left unchanged.
        if (i > 0 && i <= 5 && ReSymbologyPrefix().IsMatch(raw[..i])) return raw[i..];
        return raw;
    }

    /// <summary>Разбирает строку кода маркировки, при несоответствии возвращает null. Снимает
    /// необязательный префикс символики, требует начало <c>01&lt;14 цифр&gt;21</c>. Если в остатке есть
    /// <c>GS</c>, серийный номер — всё до него, а криптохвост — остаток после него (без префикса
    /// <c>91</c>/<c>92</c>/<c>93</c>, если он есть). Без <c>GS</c> криптохвост отделяется по первому
    /// вхождению <c>91</c>/<c>92</c>/<c>93</c>.</summary>
    public static RuMarkingCode? ParseRuMarkingCode(string raw)
    {
        var cmp = StripSymbologyPrefix(KotlinText.Trim(raw));
        var m = ReMarkingFull().Match(cmp);
        if (!m.Success) return null;
        var gtin = m.Groups[1].Value;
        var rest = m.Groups[2].Value;
        string? serial;
        string? crypto = null;
        var gs = rest.IndexOf(Gs);
        if (gs >= 0)
        {
            serial = rest[..gs];
            rest = rest[(gs + 1)..];
            // GS characters are removed only for the AI test. If the remainder has no 91/92/93
            // head, the fallback keeps the remainder with its GS characters.
            var cm = ReCryptoAiHead().Match(rest.Replace(Gs.ToString(), "", StringComparison.Ordinal));
            // A remainder without an AI head becomes the tail whole. An empty remainder after GS
            // gives no tail.
            crypto = cm.Success ? cm.Groups[1].Value : (rest.Length == 0 ? null : rest);
        }
        else
        {
            var sm = ReCryptoAiSplit().Match(rest);
            if (sm.Success)
            {
                serial = sm.Groups[1].Value;
                crypto = sm.Groups[2].Value;
            }
            else serial = rest.Length == 0 ? null : rest;
        }
        // Empty serial or tail becomes null. The untrimmed input is kept as the raw value.
        return new RuMarkingCode(raw, gtin, string.IsNullOrEmpty(serial) ? null : serial,
            string.IsNullOrEmpty(crypto) ? null : crypto);
    }

    /// <summary>Отличает код маркировки от обычного штрих-кода: строка нормализуется так же, как при
    /// разборе, должна быть не короче 25 символов и начинаться с <c>01&lt;14 цифр&gt;21</c>.</summary>
    public static bool LooksLikeMarkingCode(string raw)
    {
        var cmp = StripSymbologyPrefix(KotlinText.Trim(raw));
        // 25 is the 18-character head "01"+14 digits+"21" plus at least 7 more characters. A bare
        // head with a short serial is treated as an ordinary barcode.
        return cmp.Length >= 25 && ReMarkingHead().IsMatch(cmp);
    }

    /// <summary>GTIN-кандидаты для поиска в справочнике: сам GTIN, а для 14-значного GTIN с ведущим
    /// нулём — ещё и он же без этого нуля.</summary>
    public static IReadOnlyList<string> GtinLookupCandidates(string gtin)
    {
        var list = new List<string> { gtin };
        // For example, "04601234567890" also yields the 13-digit "4601234567890".
        if (gtin.Length == 14 && gtin.StartsWith('0')) list.Add(gtin[1..]);
        return list;
    }
}
