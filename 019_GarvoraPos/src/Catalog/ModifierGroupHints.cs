/*
 * Turns a modifier group's selection bounds into a short hint in the caller's language, optionally
 * followed by a "first N free" note. Hint reduces the locale to a lowercase base language code.
 * Rule then picks that language's template row and fills its placeholders with invariant-culture
 * digits, and Hint appends the free note after " · " when the free count is positive. Both
 * template tables are static, read-only after initialisation and keyed by the same language codes,
 * and any code absent from a table falls back to its "en" entry.
 */
using System.Globalization;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Localised summaries of a modifier group's selection rule, 45 languages.
/// Missing locale falls back to English. Pure.
/// </summary>
public static class ModifierGroupHints
{
    /// <summary>
    /// One template per selection case, filled by plain string Replace rather than string.Format.
    /// Only the literal tokens {n}, {min} and {max} are substituted; any other text, including
    /// other braces, passes through unchanged.
    /// </summary>
    private sealed record Row(string Exactly, string Range, string AtLeast, string UpTo, string Any);

    /// <summary>
    /// Keys are compared ordinally, so they must stay lowercase base codes matching what Hint
    /// produces. The "en" row must exist, because every fallback indexes Rows["en"] directly, and a
    /// missing key there would throw KeyNotFoundException for any untranslated locale.
    /// </summary>
    private static readonly Dictionary<string, Row> Rows = new(StringComparer.Ordinal)
    {
        ["en"] = new("Choose {n}", "Choose {min}–{max}", "Choose at least {n}", "Optional, up to {n}", "Optional"),
        ["ru"] = new("Выберите {n}", "Выберите от {min} до {max}", "Выберите не меньше {n}", "По желанию, до {n}", "По желанию"),
        ["ka"] = new("აირჩიეთ {n}", "აირჩიეთ {min}–{max}", "აირჩიეთ არანაკლებ {n}", "სურვილისამებრ, {n}-მდე", "სურვილისამებრ"),
        ["tr"] = new("{n} seçin", "{min}–{max} seçin", "En az {n} seçin", "İsteğe bağlı, en fazla {n}", "İsteğe bağlı"),
        ["hy"] = new("Ընտրեք {n}", "Ընտրեք {min}–{max}", "Ընտրեք առնվազն {n}", "Ըստ ցանկության, մինչև {n}", "Ըստ ցանկության"),
        ["zh"] = new("请选择 {n} 项", "请选择 {min}–{max} 项", "请至少选择 {n} 项", "可选，最多 {n} 项", "可选"),
        ["hi"] = new("{n} चुनें", "{min}–{max} चुनें", "कम से कम {n} चुनें", "वैकल्पिक, अधिकतम {n}", "वैकल्पिक"),
        ["es"] = new("Elige {n}", "Elige de {min} a {max}", "Elige al menos {n}", "Opcional, hasta {n}", "Opcional"),
        ["fr"] = new("Choisissez-en {n}", "Choisissez-en de {min} à {max}", "Choisissez-en au moins {n}", "Facultatif, jusqu’à {n}", "Facultatif"),
        ["ar"] = new("اختر {n}", "اختر من {min} إلى {max}", "اختر {n} على الأقل", "اختياري، حتى {n}", "اختياري"),
        ["bn"] = new("{n}টি বেছে নিন", "{min}–{max}টি বেছে নিন", "অন্তত {n}টি বেছে নিন", "ঐচ্ছিক, সর্বোচ্চ {n}টি", "ঐচ্ছিক"),
        ["pt"] = new("Escolha {n}", "Escolha de {min} a {max}", "Escolha pelo menos {n}", "Opcional, até {n}", "Opcional"),
        ["id"] = new("Pilih {n}", "Pilih {min}–{max}", "Pilih minimal {n}", "Opsional, maksimal {n}", "Opsional"),
        ["ur"] = new("{n} منتخب کریں", "{min} سے {max} منتخب کریں", "کم از کم {n} منتخب کریں", "اختیاری، زیادہ سے زیادہ {n}", "اختیاری"),
        ["de"] = new("Wähle {n}", "Wähle {min}–{max}", "Wähle mindestens {n}", "Optional, bis zu {n}", "Optional"),
        ["ja"] = new("{n}つ選択", "{min}〜{max}つ選択", "{n}つ以上選択", "任意・{n}つまで", "任意"),
        ["ko"] = new("{n}개 선택", "{min}~{max}개 선택", "최소 {n}개 선택", "선택, 최대 {n}개", "선택"),
        ["vi"] = new("Chọn {n}", "Chọn {min}–{max}", "Chọn ít nhất {n}", "Tùy chọn, tối đa {n}", "Tùy chọn"),
        ["it"] = new("Scegli {n}", "Scegli da {min} a {max}", "Scegli almeno {n}", "Facoltativo, fino a {n}", "Facoltativo"),
        ["pl"] = new("Wybierz {n}", "Wybierz od {min} do {max}", "Wybierz co najmniej {n}", "Opcjonalnie, do {n}", "Opcjonalnie"),
        ["uk"] = new("Оберіть {n}", "Оберіть від {min} до {max}", "Оберіть щонайменше {n}", "За бажанням, до {n}", "За бажанням"),
        ["fa"] = new("{n} مورد انتخاب کنید", "بین {min} تا {max} مورد انتخاب کنید", "دست\u200Cکم {n} مورد انتخاب کنید", "اختیاری، تا {n} مورد", "اختیاری"),
        ["he"] = new("בחרו {n}", "בחרו {min}–{max}", "בחרו לפחות {n}", "רשות, עד {n}", "רשות"),
        ["az"] = new("{n} seçin", "{min}–{max} seçin", "Ən azı {n} seçin", "İstəyə görə, {n}-dək", "İstəyə görə"),
        ["kk"] = new("{n} таңдаңыз", "{min}–{max} таңдаңыз", "Кемінде {n} таңдаңыз", "Қалауыңызша, {n} дейін", "Қалауыңызша"),
        ["uz"] = new("{n} ta tanlang", "{min}–{max} ta tanlang", "Kamida {n} ta tanlang", "Ixtiyoriy, {n} tagacha", "Ixtiyoriy"),
        ["ab"] = new("{n} алх", "{min}–{max} алх", "Мачымзар {n} алх", "Ушәҭахьы, {n} рҟынӡа", "Ушәҭахьы"),
        ["sq"] = new("Zgjidhni {n}", "Zgjidhni {min}–{max}", "Zgjidhni të paktën {n}", "Opsionale, deri në {n}", "Opsionale"),
        ["sr"] = new("Изаберите {n}", "Изаберите од {min} до {max}", "Изаберите најмање {n}", "По жељи, до {n}", "По жељи"),
        ["mk"] = new("Изберете {n}", "Изберете од {min} до {max}", "Изберете најмалку {n}", "По желба, до {n}", "По желба"),
        ["bg"] = new("Изберете {n}", "Изберете от {min} до {max}", "Изберете поне {n}", "По желание, до {n}", "По желание"),
        ["ro"] = new("Alege {n}", "Alege între {min} și {max}", "Alege cel puțin {n}", "Opțional, până la {n}", "Opțional"),
        ["el"] = new("Επιλέξτε {n}", "Επιλέξτε {min}–{max}", "Επιλέξτε τουλάχιστον {n}", "Προαιρετικά, έως {n}", "Προαιρετικά"),
        ["nl"] = new("Kies {n}", "Kies {min}–{max}", "Kies er minstens {n}", "Optioneel, tot {n}", "Optioneel"),
        ["mt"] = new("Agħżel {n}", "Agħżel minn {min} sa {max}", "Agħżel mill-inqas {n}", "Fakultattiv, sa {n}", "Fakultattiv"),
        ["sv"] = new("Välj {n}", "Välj {min}–{max}", "Välj minst {n}", "Valfritt, upp till {n}", "Valfritt"),
        ["no"] = new("Velg {n}", "Velg {min}–{max}", "Velg minst {n}", "Valgfritt, opptil {n}", "Valgfritt"),
        ["da"] = new("Vælg {n}", "Vælg {min}–{max}", "Vælg mindst {n}", "Valgfrit, op til {n}", "Valgfrit"),
        ["fi"] = new("Valitse {n}", "Valitse {min}–{max}", "Valitse vähintään {n}", "Valinnainen, enintään {n}", "Valinnainen"),
        ["cs"] = new("Vyberte {n}", "Vyberte {min}–{max}", "Vyberte alespoň {n}", "Volitelné, až {n}", "Volitelné"),
        ["hu"] = new("Válassz {n}-t", "Válassz {min}–{max} db-ot", "Válassz legalább {n}-t", "Opcionális, legfeljebb {n}", "Opcionális"),
        ["hr"] = new("Odaberite {n}", "Odaberite {min}–{max}", "Odaberite najmanje {n}", "Po želji, do {n}", "Po želji"),
        ["lt"] = new("Pasirinkite {n}", "Pasirinkite {min}–{max}", "Pasirinkite bent {n}", "Neprivaloma, iki {n}", "Neprivaloma"),
        ["th"] = new("เลือก {n} รายการ", "เลือก {min}–{max} รายการ", "เลือกอย่างน้อย {n} รายการ", "ไม่บังคับ สูงสุด {n} รายการ", "ไม่บังคับ"),
        ["ms"] = new("Pilih {n}", "Pilih {min}–{max}", "Pilih sekurang-kurangnya {n}", "Pilihan, sehingga {n}", "Pilihan"),
    };

    /// <summary>Locales that carry the selection-rule hint.</summary>
    public static IReadOnlyCollection<string> Locales => Rows.Keys;

    /// <summary>Locales that carry the first-N-free hint.</summary>
    public static IReadOnlyCollection<string> FreeLocales => Free.Keys;

    /// <summary>
    /// Carries the same language keys as Rows, so a locale either finds both texts or falls back to
    /// English for both. The single {n} token receives the free count.
    /// </summary>
    private static readonly Dictionary<string, string> Free = new(StringComparer.Ordinal)
    {
        ["en"] = "first {n} free",
        ["ru"] = "первые {n} бесплатно",
        ["ka"] = "პირველი {n} უფასოა",
        ["tr"] = "ilk {n} ücretsiz",
        ["hy"] = "առաջին {n}-ը անվճար",
        ["zh"] = "前 {n} 项免费",
        ["hi"] = "पहले {n} मुफ़्त",
        ["es"] = "los primeros {n} gratis",
        ["fr"] = "les {n} premiers offerts",
        ["ar"] = "أول {n} مجانًا",
        ["bn"] = "প্রথম {n}টি বিনামূল্যে",
        ["pt"] = "os primeiros {n} grátis",
        ["id"] = "{n} pertama gratis",
        ["ur"] = "پہلے {n} مفت",
        ["de"] = "die ersten {n} gratis",
        ["ja"] = "最初の{n}つは無料",
        ["ko"] = "처음 {n}개 무료",
        ["vi"] = "{n} món đầu miễn phí",
        ["it"] = "i primi {n} gratis",
        ["pl"] = "pierwsze {n} gratis",
        ["uk"] = "перші {n} безкоштовно",
        ["fa"] = "{n} مورد اول رایگان",
        ["he"] = "{n} הראשונים חינם",
        ["az"] = "ilk {n} pulsuz",
        ["kk"] = "алғашқы {n} тегін",
        ["uz"] = "birinchi {n} tasi bepul",
        ["ab"] = "актәи {n} хыԥсааразоуп",
        ["sq"] = "{n} të parat falas",
        ["sr"] = "прва {n} бесплатно",
        ["mk"] = "првите {n} бесплатно",
        ["bg"] = "първите {n} безплатно",
        ["ro"] = "primele {n} gratuit",
        ["el"] = "τα πρώτα {n} δωρεάν",
        ["nl"] = "eerste {n} gratis",
        ["mt"] = "l-ewwel {n} b’xejn",
        ["sv"] = "de första {n} gratis",
        ["no"] = "de første {n} gratis",
        ["da"] = "de første {n} gratis",
        ["fi"] = "ensimmäiset {n} ilmaiseksi",
        ["cs"] = "první {n} zdarma",
        ["hu"] = "az első {n} ingyenes",
        ["hr"] = "prva {n} besplatno",
        ["lt"] = "pirmi {n} nemokamai",
        ["th"] = "{n} รายการแรกฟรี",
        ["ms"] = "{n} pertama percuma",
    };

    /// <summary>The selection-summary line for one bound set, in <paramref name="locale"/> (English fallback).</summary>
    public static string Hint(ModifierGroups.Bounds b, string locale) => Hint(b, locale, 0);

    /// <summary>
    /// Selection summary + the free join (<paramref name="free"/> &gt; 0), in
    /// <paramref name="locale"/>, English fallback where untranslated.
    /// </summary>
    public static string Hint(ModifierGroups.Bounds b, string locale, int free)
    {
        // Lowercasing first lets "DE", "De" or "de" all hit the ordinal-keyed tables. A null
        // locale throws here, before any lookup.
        var l = locale.ToLowerInvariant();
        // Only the exact string "ge" is remapped to "ka". Any other value keeps the part before
        // the first '-' or '_', so "pt-BR" becomes "pt" and "zh_Hant_TW" becomes "zh". "ge-GE"
        // splits to "ge", which has no row, so it falls back to English.
        l = l == "ge" ? "ka" : l.Split('-', '_')[0]; // legacy «ge»; else 2-letter
        // The rule text is built whether or not a free note follows, so both overloads produce
        // identical leading text.
        var rule = Rule(b, l);
        // Zero or a negative count means no free note. Example: free = 0 returns just "Choose 1".
        if (free <= 0) return rule;
        // The free text is looked up on its own, independently of the rule row. Example: locale
        // "en", exactly one required, free = 2 gives "Choose 1 · first 2 free".
        var row = Free.GetValueOrDefault(l) ?? Free["en"];
        return rule + " · " +
               row.Replace("{n}", free.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The case that ModifierGroups.HintOf reports for b chooses which template is used, and b's
    /// Min and Max supply the numbers. Numbers are formatted with the invariant culture, so they
    /// always appear as ASCII digits whatever the display language.
    /// </summary>
    private static string Rule(ModifierGroups.Bounds b, string l)
    {
        // An unknown code such as "xx" silently uses the English row instead of failing.
        var row = Rows.GetValueOrDefault(l) ?? Rows["en"];
        // Exactly and AtLeast print Min, UpTo prints Max, and Range prints both, e.g. Min 1, Max 3
        // in "de" gives "Wähle 1–3". A null Max prints as 0 through GetValueOrDefault. Any case
        // not listed returns the Any text, which has no numbers.
        return ModifierGroups.HintOf(b) switch
        {
            ModifierGroups.Hint.Exactly => row.Exactly.Replace("{n}", b.Min.ToString(CultureInfo.InvariantCulture)),
            ModifierGroups.Hint.Range => row.Range
                .Replace("{min}", b.Min.ToString(CultureInfo.InvariantCulture))
                .Replace("{max}", b.Max.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)),
            ModifierGroups.Hint.AtLeast => row.AtLeast.Replace("{n}", b.Min.ToString(CultureInfo.InvariantCulture)),
            ModifierGroups.Hint.UpTo => row.UpTo.Replace("{n}", b.Max.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)),
            _ => row.Any,
        };
    }
}
