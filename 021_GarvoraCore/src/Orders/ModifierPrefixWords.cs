/*
 * Turns the four modifier codes into localized prefix words and prepends them to option names.
 * Word finds the code's position in CodeArr, reduces the locale to a language key with Lang, and
 * reads that position from the language's row, falling back to the English row for unlisted
 * languages. Label upper-cases the word and puts it before a name, and GroupOptions does this for
 * each option of a group and joins the results. The tables are static and read-only, so no call
 * order is needed.
 */
namespace Garvora.Core.Orders;

using System.Globalization;

/// <summary>
/// UI-chrome words for modifier prefixing on order lines.
///
/// The cart carries canonical codes; the rendered word resolves from the
/// guest's UI locale at render time; render-time display only, 4 codes x 45
/// locales.
/// </summary>
public static class ModifierPrefixWords
{
    /// <summary>
    /// Each code's index is the column read from every row in Words, so these two tables must keep
    /// the same order.
    /// </summary>
    private static readonly string[] CodeArr = { "no", "light", "extra", "side" };

    /// <summary>
    /// Each row holds exactly four words, in CodeArr order.
    /// </summary>
    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["en"] = new[] { "no", "light", "extra", "on the side" },
        ["ru"] = new[] { "без", "мало", "много", "отдельно" },
        ["ka"] = new[] { "გარეშე", "ცოტა", "ბევრი", "ცალკე" },
        ["tr"] = new[] { "olmadan", "az", "bol", "ayrı" },
        ["hy"] = new[] { "առանց", "քիչ", "շատ", "առանձին" },
        ["zh"] = new[] { "不要", "少", "多", "另放" },
        ["hi"] = new[] { "बिना", "कम", "ज़्यादा", "अलग से" },
        ["es"] = new[] { "sin", "poco", "extra", "aparte" },
        ["fr"] = new[] { "sans", "peu", "extra", "à part" },
        ["ar"] = new[] { "بدون", "قليل", "إضافي", "على الجانب" },
        ["bn"] = new[] { "ছাড়া", "কম", "বেশি", "আলাদা" },
        ["pt"] = new[] { "sem", "pouco", "extra", "à parte" },
        ["id"] = new[] { "tanpa", "sedikit", "ekstra", "terpisah" },
        ["ur"] = new[] { "بغیر", "کم", "زیادہ", "الگ" },
        ["de"] = new[] { "ohne", "wenig", "extra", "separat" },
        ["ja"] = new[] { "抜き", "少なめ", "多め", "別添え" },
        ["ko"] = new[] { "빼고", "조금", "많이", "따로" },
        ["vi"] = new[] { "không", "ít", "thêm", "để riêng" },
        ["it"] = new[] { "senza", "poco", "extra", "a parte" },
        ["pl"] = new[] { "bez", "mało", "dużo", "osobno" },
        ["uk"] = new[] { "без", "мало", "багато", "окремо" },
        ["fa"] = new[] { "بدون", "کم", "زیاد", "جدا" },
        ["he"] = new[] { "בלי", "מעט", "תוספת", "בצד" },
        ["az"] = new[] { "olmadan", "az", "çox", "ayrıca" },
        ["kk"] = new[] { "қоспай", "аз", "көп", "бөлек" },
        ["uz"] = new[] { "qo‘shmay", "kam", "ko‘p", "alohida" },
        ["ab"] = new[] { "без", "мало", "много", "отдельно" },
        ["sq"] = new[] { "pa", "pak", "shumë", "veçmas" },
        ["sr"] = new[] { "без", "мало", "много", "посебно" },
        ["mk"] = new[] { "без", "малку", "многу", "посебно" },
        ["bg"] = new[] { "без", "малко", "много", "отделно" },
        ["ro"] = new[] { "fără", "puțin", "extra", "separat" },
        ["el"] = new[] { "χωρίς", "λίγο", "έξτρα", "χωριστά" },
        ["nl"] = new[] { "zonder", "weinig", "extra", "apart" },
        ["mt"] = new[] { "bla", "ftit", "żejjed", "apparti" },
        ["sv"] = new[] { "utan", "lite", "extra", "vid sidan" },
        ["no"] = new[] { "uten", "lite", "ekstra", "ved siden" },
        ["da"] = new[] { "uden", "lidt", "ekstra", "ved siden" },
        ["fi"] = new[] { "ilman", "vähän", "paljon", "erikseen" },
        ["cs"] = new[] { "bez", "málo", "hodně", "zvlášť" },
        ["hu"] = new[] { "nélkül", "kevés", "extra", "külön" },
        ["hr"] = new[] { "bez", "malo", "puno", "posebno" },
        ["lt"] = new[] { "be", "mažai", "daug", "atskirai" },
        ["th"] = new[] { "ไม่ใส่", "น้อย", "เพิ่ม", "แยก" },
        ["ms"] = new[] { "tanpa", "sedikit", "lebih", "berasingan" },
    };

    public static IReadOnlyList<string> Codes => CodeArr;

    public static string Word(string code, string locale)
    {
        if (string.IsNullOrEmpty(code))
        {
            return "";
        }
        // The match is ordinal and case-sensitive, so "No" or " no" finds nothing and yields an
        // empty word.
        var index = Array.IndexOf(CodeArr, code);
        if (index < 0)
        {
            return "";
        }
        // An unlisted or empty language key gets the English row; for example, "fr-CA" becomes
        // "fr", and the code "side" (index 3) gives "à part".
        var row = Words.GetValueOrDefault(Lang(locale)) ?? Words["en"];
        return row[index];
    }

    public static string Label(string name, string? code, string locale)
    {
        var head = Word(code ?? "", locale).Trim();
        // A blank word leaves the name unchanged; otherwise, for example, code "no" in "de" with
        // name "Onions" gives "OHNE Onions".
        return head.Length == 0 ? name : head.ToUpperInvariant() + " " + name;
    }

    /// <summary>
    /// A comma-joined run of one attribute group's options, each head reading
    /// from the group's own prefix. Trimmed: a blank head leaves its name bare.
    /// </summary>
    public static string GroupOptions(
        IReadOnlyDictionary<string, string>? prefixes,
        string groupId,
        IEnumerable<string> optionIds,
        Func<string, string> resolve,
        string locale)
        => string.Join(
            ", ",
            optionIds.Select(id =>
                Label(resolve(id), prefixes?.GetValueOrDefault(groupId + ":" + id), locale)));

    /// <summary>UI locale for chrome words: current UI culture -> TwoLetterISOLanguageName.</summary>
    public static string UiLocale() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>
    /// Keys are bare language codes, the same form that Lang produces.
    /// </summary>
    public static IReadOnlyCollection<string> Locales => Words.Keys;

    /// <summary>
    /// The key is used as given, without Lang, so "pt-BR" or any key not in Locales throws
    /// KeyNotFoundException.
    /// </summary>
    public static IReadOnlyList<string> Row(string locale) => Words[locale];

    /// <summary>Language part of the locale only; `ge` is read as `ka`.</summary>
    private static string Lang(string locale)
    {
        // A null locale counts as English; splitting on '-' or '_' keeps only the language part,
        // so "en_US" becomes "en".
        var key = (locale ?? "en")
            .ToLowerInvariant()
            .Split('-', '_')[0];
        // Only the exact key "ge" is rewritten; "ge-GE" also becomes "ka" because the region is
        // already dropped.
        return key == "ge" ? "ka" : key;
    }
}
