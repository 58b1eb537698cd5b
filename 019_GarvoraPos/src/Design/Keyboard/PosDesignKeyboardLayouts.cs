/*
 * Builds on-screen keyboard layouts on a 24-unit grid: Latin, Cyrillic and Georgian letter layouts
 * plus a digits layout, each made of four rows of PosKbKey. Letter rows come from lowercase and
 * uppercase strings split into runes and paired by index. The third row is wrapped with Shift and
 * Backspace keys, and the bottom row with Symbols, NextLayout, a stretched Space and Done. Callers
 * pick a layout with Get, place its keys with Columns, which centres narrow rows, and order the
 * letter layouts for a locale with LetterOrderFor.
 */
using Garvora.Core.Json;

namespace Garvora.Pos.Design.Keyboard;

/// <summary>
/// The default captions are English, and From fills them positionally from the Kb fields of
/// PosDesignModeTexts.
/// </summary>
public sealed record PosDesignKeyboardTexts(
    string Title = "Register keyboard",
    string Shift = "Capital letter",
    string Backspace = "Delete",
    string Space = "Space",
    string NextLayout = "Next layout",
    string Done = "Done",
    string Hide = "Hide keyboard")
{
    public static PosDesignKeyboardTexts From(Texts.PosDesignModeTexts t) => new(
        t.KbTitle, t.KbShift, t.KbBackspace, t.KbSpace, t.KbNextLayout, t.KbDone, t.KbHide);

    public static PosDesignKeyboardTexts For(PosText text) => From(new Texts.PosDesignModeTexts(text));
}

/// Раскладки буквенных рядов.
public static class PosDesignKeyboardLayouts
{
    public const int GridUnits = 24;
    public const string Latin = "latin";
    public const string Cyrillic = "cyrillic";
    public const string Georgian = "georgian";
    public const string Digits = "digits";

    /// <summary>
    /// A letter key is 2 units wide, so a 10-letter row takes 20 of the 24 units and gets an offset
    /// of 2.
    /// </summary>
    private const int Letter = 2;

    /// <summary>
    /// When upper is omitted it is lower.ToUpperInvariant(), and the code comes from lower only, so
    /// both cases of a key share one code.
    /// </summary>
    private static PosKbKey Ch(string lower, string? upper = null, int width = Letter)
        => new(PosKbKeyKind.Char, lower, upper ?? lower.ToUpperInvariant(), width, CodeOf(lower));

    private static PosKbKey K(PosKbKeyKind kind, int width, string code)
        => new(kind, "", "", width, code);

    /// <summary>
    /// A single ASCII letter or digit maps to its lowercase form, so "Q" gives "q". Any other text
    /// becomes "u" plus the hex code point of each rune, at least four digits, joined by "-", so
    /// "@" gives "u0040".
    /// </summary>
    public static string CodeOf(string text)
    {
        if (text.Length == 1 && char.IsAsciiLetterOrDigit(text[0])) return text.ToLowerInvariant();
        return "u" + string.Join("-", text.EnumerateRunes().Select(r => r.Value.ToString("x4")));
    }

    private static IReadOnlyList<PosKbKey> Letters(string lower, string? upper = null)
    {
        // Splitting by rune keeps characters outside the BMP as single keys.
        var down = lower.EnumerateRunes().Select(r => r.ToString()).ToArray();
        var up = (upper ?? lower.ToUpperInvariant()).EnumerateRunes().Select(r => r.ToString()).ToArray();
        // Lower and upper keys are paired by index, so the counts must match. A mismatch throws
        // while All is being built.
        if (down.Length != up.Length) throw new InvalidOperationException("ряд раскладки: разное число строчных и заглавных");
        return down.Select((c, i) => Ch(c, up[i])).ToArray();
    }

    /// <summary>
    /// The third row is Shift (3 units) when shift is true, then the letters, then Backspace (3
    /// units). Latin gives 3+14+3=20, centred at offset 2; Cyrillic gives 3+18+3=24, at offset 0.
    /// </summary>
    private static IReadOnlyList<PosKbKey> Third(IReadOnlyList<PosKbKey> letters, bool shift)
    {
        var a = new List<PosKbKey>();
        if (shift) a.Add(K(PosKbKeyKind.Shift, 3, "shift"));
        a.AddRange(letters);
        a.Add(K(PosKbKeyKind.Backspace, 3, "back"));
        return a;
    }

    private static IReadOnlyList<PosKbKey> Bottom(bool letters)
    {
        // Сумма ряда = 24 — без боковых зазоров.
        var a = new List<PosKbKey> { K(PosKbKeyKind.Symbols, 4, "symbols") };
        if (letters) a.Add(K(PosKbKeyKind.NextLayout, 3, "next"));
        // Space takes whatever is left after Done's 5 units. With letters that is 24-7-5=12; for
        // digits it is 24-4-5=15, so the row always sums to 24.
        var space = GridUnits - a.Sum(k => k.Width) - 5;
        a.Add(new PosKbKey(PosKbKeyKind.Space, " ", " ", space, "space"));
        a.Add(K(PosKbKeyKind.Done, 5, "done"));
        return a;
    }

    private static PosKbLayout LettersLayout(string id, string name,
        string r1, string r2, string r3, string? u1 = null, string? u2 = null, string? u3 = null)
        => new(id, name, [Letters(r1, u1), Letters(r2, u2), Third(Letters(r3, u3), shift: true), Bottom(letters: true)],
            HasShift: true, IsLetters: true);

    /// <summary>
    /// Georgian supplies its own shifted rows, paired rune by rune with the base rows. The digit
    /// rows pass identical upper strings, so Shift changes nothing there.
    /// </summary>
    public static readonly IReadOnlyList<PosKbLayout> All =
    [
        LettersLayout(Latin, "ABC", "qwertyuiop", "asdfghjkl", "zxcvbnm"),
        LettersLayout(Cyrillic, "АБВ", "йцукенгшщзхъ", "фывапролджэё", "ячсмитьбю"),
        LettersLayout(Georgian, "აბგ", "ქწერტყუიოპ", "ასდფგჰჯკლ", "ზხცვბნმ",
            "ქჭეღთყუიოპ", "აშდფგჰჟკლ", "ძხჩვბნმ"),
        new(Digits, "123",
            [Letters("1234567890"), Letters("-/:;()&@\"", "-/:;()&@\""), Third(Letters(".,?!'#%+*", ".,?!'#%+*"), shift: false), Bottom(letters: false)],
            HasShift: false, IsLetters: false),
    ];

    /// <summary>
    /// An unknown id falls back to All[0], the Latin layout.
    /// </summary>
    public static PosKbLayout Get(string id) => All.FirstOrDefault(l => l.Id == id) ?? All[0];

    /// Горизонтальный сдвиг ряда: узкий ряд выравнивается по центру сетки.
    public static int RowOffset(IReadOnlyList<PosKbKey> row)
        => Math.Max(0, (GridUnits - row.Sum(k => k.Width)) / 2);

    /// <summary>
    /// Returns each key's start column. For Latin row 2, with 9 letters (18 units), the offset is 3
    /// and the columns are 3, 5, …, 19.
    /// </summary>
    public static IReadOnlyList<int> Columns(IReadOnlyList<PosKbKey> row)
    {
        var o = RowOffset(row);
        var cols = new int[row.Count];
        for (var i = 0; i < row.Count; i++) { cols[i] = o; o += row[i].Width; }
        return cols;
    }

    /// Кандидаты для кнопки смены языка: сначала раскладка локали, дальше остальные.
    public static IReadOnlyList<string> LetterOrderFor(string locale)
    {
        // Keeps only the language part before the first '-' or '_', so "ru-RU" gives "ru". A null
        // locale gives "", which falls to Latin.
        var lang = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        var first = lang switch
        {
            "ka" or "ge" => Georgian,
            "kk" or "ky" or "ru" or "uk"
                or "be" or "bg" or "tg" or "mn"
                or "mk" or "sr" => Cyrillic,
            _ => Latin,
        };
        var order = new List<string> { first };
        // Adds the remaining letter layouts in the fixed order Latin, Cyrillic, Georgian, skipping
        // the first one; digits are never included. For example, "ka" gives georgian, latin,
        // cyrillic.
        foreach (var id in new[] { Latin, Cyrillic, Georgian }) if (!order.Contains(id)) order.Add(id);
        return order;
    }
}
