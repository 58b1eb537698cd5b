using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garvora.Core.Orders;

/// <summary>
/// Prefix words for order modifiers, one row of four words per language.
/// Row order is [no, light, extra, side], matching <see cref="Codes"/>.
/// </summary>
public static class ModifierPrefixWords
{
    /// <summary>The four codes, in row order.</summary>
    public static IReadOnlyList<string> Codes => CodeArr;

    /// <summary>The word for a code in a locale, falling back to English when the locale
    /// is not carried; "" when the code is not one of the four.</summary>
    public static string Word(string code, string locale)
    {
        // Code matching is exact and case-sensitive: "No" or " no " finds no column and yields "".
        if (string.IsNullOrEmpty(code)) return "";
        var i = System.Array.IndexOf(CodeArr, code);
        if (i < 0) return "";
        // The index found in CodeArr is used directly as a column, so every row must keep exactly
        // four words in the same order as CodeArr.
        return (Words.GetValueOrDefault(Lang(locale)) ?? Words["en"])[i];
    }

    /// <summary>The receipt/label rule: the localised quantity word + the option name,
    /// uppercased so it stands out; the bare name when no word applies (unknown code).</summary>
    public static string Label(string name, string? code, string locale)
    {
        // A null code (option with no prefix) behaves like an unknown one, so the label is the
        // bare name. Trim keeps a blank word from producing a leading space.
        var w = Word(code ?? "", locale).Trim();
        // Invariant uppercasing keeps the result independent of the current culture, e.g. "on the
        // side" + "Onions" gives "ON THE SIDE Onions".
        return w.Length == 0 ? name : w.ToUpperInvariant() + " " + name;
    }

    /// <summary>Groups' chosen options: label each through the four-word table and comma-join.
    /// The prefix code of an option is looked up under "groupId:optionId"; resolve gives the
    /// option's display name.</summary>
    public static string GroupOptions(IReadOnlyDictionary<string, string>? prefixes, string groupId,
        System.Collections.Generic.IEnumerable<string> optionIds, System.Func<string, string> resolve, string locale)
        => string.Join(", ", optionIds.Select(id =>
            Label(resolve(id), prefixes?.GetValueOrDefault(groupId + ":" + id), locale)));

    // The UI locale (CurrentUICulture), two-letter.
    public static string UiLocale() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>All locales the data carries.</summary>
    public static IReadOnlyCollection<string> Locales => Words.Keys;

    /// <summary>A locale's row, exactly as stored.</summary>
    public static IReadOnlyList<string> Row(string locale) => Words[locale];

    private static readonly string[] CodeArr = ["no", "light", "extra", "side"];

    /// <summary>
    /// Keys must be lowercase two-letter codes, since Lang lowercases its result and Word looks the
    /// key up exactly.
    /// </summary>
    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["en"] = ["no", "light", "extra", "on the side"],
        ["ru"] = ["без", "мало", "много", "отдельно"],
        ["ka"] = ["გარეშე", "ცოტა", "ბევრი", "ცალკე"],
        ["tr"] = ["olmadan", "az", "bol", "ayrı"],
        ["hy"] = ["առանց", "քիչ", "շատ", "առանձին"],
        ["zh"] = ["不要", "少", "多", "另放"],
        ["hi"] = ["बिना", "कम", "ज़्यादा", "अलग से"],
        ["es"] = ["sin", "poco", "extra", "aparte"],
        ["fr"] = ["sans", "peu", "extra", "à part"],
        ["ar"] = ["بدون", "قليل", "إضافي", "على الجانب"],
        ["bn"] = ["ছাড়া", "কম", "বেশি", "আলাদা"],
        ["pt"] = ["sem", "pouco", "extra", "à parte"],
        ["id"] = ["tanpa", "sedikit", "ekstra", "terpisah"],
        ["ur"] = ["بغیر", "کم", "زیادہ", "الگ"],
        ["de"] = ["ohne", "wenig", "extra", "separat"],
        ["ja"] = ["抜き", "少なめ", "多め", "別添え"],
        ["ko"] = ["빼고", "조금", "많이", "따로"],
        ["vi"] = ["không", "ít", "thêm", "để riêng"],
        ["it"] = ["senza", "poco", "extra", "a parte"],
        ["pl"] = ["bez", "mało", "dużo", "osobno"],
        ["uk"] = ["без", "мало", "багато", "окремо"],
        ["fa"] = ["بدون", "کم", "زیاد", "جدا"],
        ["he"] = ["בלי", "מעט", "תוספת", "בצד"],
        ["az"] = ["olmadan", "az", "çox", "ayrıca"],
        ["kk"] = ["қоспай", "аз", "көп", "бөлек"],
        ["uz"] = ["qo‘shmay", "kam", "ko‘p", "alohida"],
        ["ab"] = ["без", "мало", "много", "отдельно"],
        ["sq"] = ["pa", "pak", "shumë", "veçmas"],
        ["sr"] = ["без", "мало", "много", "посебно"],
        ["mk"] = ["без", "малку", "многу", "посебно"],
        ["bg"] = ["без", "малко", "много", "отделно"],
        ["ro"] = ["fără", "puțin", "extra", "separat"],
        ["el"] = ["χωρίς", "λίγο", "έξτρα", "χωριστά"],
        ["nl"] = ["zonder", "weinig", "extra", "apart"],
        ["mt"] = ["bla", "ftit", "żejjed", "apparti"],
        ["sv"] = ["utan", "lite", "extra", "vid sidan"],
        ["no"] = ["uten", "lite", "ekstra", "ved siden"],
        ["da"] = ["uden", "lidt", "ekstra", "ved siden"],
        ["fi"] = ["ilman", "vähän", "paljon", "erikseen"],
        ["cs"] = ["bez", "málo", "hodně", "zvlášť"],
        ["hu"] = ["nélkül", "kevés", "extra", "külön"],
        ["hr"] = ["bez", "malo", "puno", "posebno"],
        ["lt"] = ["be", "mažai", "daug", "atskirai"],
        ["th"] = ["ไม่ใส่", "น้อย", "เพิ่ม", "แยก"],
        ["ms"] = ["tanpa", "sedikit", "lebih", "berasingan"],
    };

    private static string Lang(string? locale)
    {
        // Only the part before the first '-' or '_' counts, lowercased: "pt-BR" and "PT_br" both
        // give "pt". A null locale means English.
        var l = (locale ?? "en").ToLowerInvariant().Split('-', '_')[0];
        // "ge" is mapped onto the "ka" row; any other key missing from the table falls through to
        // English in Word.
        return l == "ge" ? "ka" : l;
    }
}
