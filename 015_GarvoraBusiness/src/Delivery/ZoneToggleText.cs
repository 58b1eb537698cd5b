/*
 * Supplies the delivery zones board's on/off wording in English, Russian, Georgian and Turkish.
 * ForLocale picks one of four static instances by locale prefix. Each instance wraps one
 * key-to-text table, and its properties look a key up, falling back to the English table when the
 * chosen table lacks it. Several texts are templates with {token} placeholders that callers fill
 * afterwards through Fill. The four instances are declared after the tables they wrap, which
 * matters because static initializers run in textual order.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.Delivery;

/// <summary>Zone on/off copy for the delivery zones board, in English, Russian, Georgian and Turkish. Placeholders
/// are named <c>{token}</c>s, filled through <see cref="Fill"/>; every key is spelled the same in all four tables.</summary>
public sealed class ZoneToggleText
{
    /// <summary>Named <c>{name}</c> substitution for a template's placeholders. A null value becomes empty text;
    /// a token that is not given leaves its brace text as it is.</summary>
    public static string Fill(string template, params (string Token, object? Value)[] pairs)
    {
        // Replacements run in the order the pairs are given, with ordinal matching. A value whose
        // text contains a later pair's brace token is replaced again by that later pair. Example:
        // Fill("«{name}» is off", ("name", "North")) gives "«North» is off".
        var text = template;
        // Each pair replaces every occurrence of its token, not just the first. An empty pairs
        // array returns the template unchanged.
        foreach (var (token, value) in pairs)
            text = text.Replace("{" + token + "}", value?.ToString() ?? "", StringComparison.Ordinal);
        // Tokens with no matching pair stay as literal brace text in the result.
        return text;
    }

    /// <summary>The table for a locale code: one starting with <c>ru</c>, <c>ka</c> or <c>tr</c> (any case) picks that
    /// language, anything else (including null) the English table.</summary>
    public static ZoneToggleText ForLocale(string? code)
    {
        // Null becomes empty text so the prefix checks below cannot throw. Lowercasing with the
        // invariant culture makes the match case-insensitive. Examples: "RU-ru" picks Ru, "tr-TR"
        // picks Tr, "en-US", "" and null pick EnLabels.
        var lower = (code ?? "").ToLowerInvariant();
        // The checks are plain prefix tests, so any code beginning with these two letters selects
        // that table. They are tried in the order ru, ka, tr.
        return lower.StartsWith("ru", StringComparison.Ordinal) ? Ru
             : lower.StartsWith("ka", StringComparison.Ordinal) ? Ka
             : lower.StartsWith("tr", StringComparison.Ordinal) ? Tr
             : EnLabels;
    }

    /// <summary>
    /// The wrapped table for one language. It is never null, because the constructor is private and
    /// only the four static instances below call it, each with a static table.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    /// <summary>
    /// Being private, this constructor limits the class to the four prebuilt instances; callers
    /// reach them only through ForLocale.
    /// </summary>
    private ZoneToggleText(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>One entry's translation, falling back to English.</summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>
    /// Exposes the wrapped table as it is, without the English fallback that T applies, so a key
    /// missing here is simply absent.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Each property looks its key up again on every read; nothing is cached. If a key were missing
    /// from both the chosen table and En, En[key] would throw KeyNotFoundException. This is why
    /// every key must exist in the English table.
    /// </summary>
    public string Enabled => T("enabled");
    public string OffHint => T("offHint");
    public string AllOff => T("allOff");
    /// <summary><c>{name}</c> → the zone's name.</summary>
    public string TurnedOff => T("turnedOff");
    /// <summary><c>{name}</c> → the zone's name.</summary>
    public string TurnedOn => T("turnedOn");
    /// <summary>The action button on the confirm card.</summary>
    public string Undo => T("undo");
    /// <summary><c>{name}</c> → the zone's name.</summary>
    public string NotSaved => T("notSaved");
    /// <summary><c>{name}</c> → the zone's name.</summary>
    public string Gone => T("gone");
    /// <summary>
    /// Hint and LastOffTitle are used as they are, since their texts carry no placeholders.
    /// </summary>
    public string Hint => T("hint");
    public string LastOffTitle => T("lastOffTitle");
    /// <summary><c>{tariff}</c>/<c>{radius}</c> via <see cref="Fill"/>.</summary>
    public string LastOffText => T("lastOffText");
    /// <summary>The tariff wording of a free delivery fee.</summary>
    public string LastOffFree => T("lastOffFree");
    /// <summary>The tariff wording of a distance-based delivery fee.</summary>
    public string LastOffKm => T("lastOffKm");
    /// <summary><c>{km}</c> → the maximum distance.</summary>
    public string LastOffRadius => T("lastOffRadius");
    /// <summary>
    /// These texts are the button labels of the last-zone dialog; they have no placeholders.
    /// </summary>
    public string LastOffConfirm => T("lastOffConfirm");
    public string LastOffCancel => T("lastOffCancel");

    // English — also the fallback for every key.
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["enabled"] = "Zone on",
        ["offHint"] = "Zone is off: its fee and borders are kept, but addresses in it are not priced or covered.",
        ["allOff"] = "All zones are off — the general delivery fee applies.",
        ["turnedOff"] = "«{name}» is off",
        ["turnedOn"] = "«{name}» is on",
        ["undo"] = "Undo",
        ["notSaved"] = "Zone «{name}»: not saved. Check the connection and try again.",
        ["gone"] = "Zone «{name}» was changed in the web admin — reload the screen.",
        ["hint"] = "Zones can be switched on and off here; fee, minimum and borders are edited in the web admin.",
        ["lastOffTitle"] = "Turn off the last zone?",
        ["lastOffText"] = "Delivery will be accepted to every address at the general fee: {tariff}{radius}. To stop taking delivery orders, pause order intake for the «delivery» channel.",
        ["lastOffFree"] = "free",
        ["lastOffKm"] = "by distance",
        ["lastOffRadius"] = ", within {km} km",
        ["lastOffConfirm"] = "Turn off",
        ["lastOffCancel"] = "Cancel",
    };

    // Russian.
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["enabled"] = "Зона включена",
        ["offHint"] = "Зона выключена: тариф и границы сохранены, но по ней доставку не считаем и адреса в ней не принимаем.",
        ["allOff"] = "Все зоны выключены — действует общий тариф доставки.",
        ["turnedOff"] = "«{name}» выключена",
        ["turnedOn"] = "«{name}» включена",
        ["undo"] = "Вернуть",
        ["notSaved"] = "Зона «{name}»: не сохранилось. Проверьте связь и повторите.",
        ["gone"] = "Зону «{name}» изменили в веб-админке — откройте экран заново.",
        ["hint"] = "Включать и выключать зоны можно здесь; тариф, минимум и границы правятся в веб-админке.",
        ["lastOffTitle"] = "Выключить последнюю зону?",
        ["lastOffText"] = "Доставка будет приниматься по всем адресам по общему тарифу: {tariff}{radius}. Чтобы не принимать доставку — пауза приёма с каналом «доставка».",
        ["lastOffFree"] = "бесплатно",
        ["lastOffKm"] = "по километражу",
        ["lastOffRadius"] = ", в радиусе {km} км",
        ["lastOffConfirm"] = "Выключить",
        ["lastOffCancel"] = "Отмена",
    };

    /// <summary>
    /// Georgian. Its keys are spelled as in En, so the fallback to English is never taken for this
    /// table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["enabled"] = "ზონა ჩართულია",
        ["offHint"] = "ზონა გამორთულია: ტარიფი და საზღვრები შენახულია, მაგრამ მასში მიწოდება არ ითვლება და მისამართები არ მიიღება.",
        ["allOff"] = "ყველა ზონა გამორთულია — მოქმედებს მიწოდების საერთო ტარიფი.",
        ["turnedOff"] = "«{name}» გამორთულია",
        ["turnedOn"] = "«{name}» ჩართულია",
        ["undo"] = "დაბრუნება",
        ["notSaved"] = "ზონა «{name}»: არ შეინახა. შეამოწმეთ კავშირი და სცადეთ ხელახლა.",
        ["gone"] = "ზონა «{name}» შეიცვალა ვებ-ადმინში — გახსენით ეკრანი ხელახლა.",
        ["hint"] = "ზონების ჩართვა და გამორთვა აქ შეიძლება; ტარიფი, მინიმუმი და საზღვრები ვებ-ადმინში რედაქტირდება.",
        ["lastOffTitle"] = "გამოვრთოთ ბოლო ზონა?",
        ["lastOffText"] = "მიწოდება მიიღება ყველა მისამართზე საერთო ტარიფით: {tariff}{radius}. მიწოდების შეკვეთები რომ არ მიიღოთ — შეაჩერეთ მიღება არხით «მიწოდება».",
        ["lastOffFree"] = "უფასოდ",
        ["lastOffKm"] = "მანძილის მიხედვით",
        ["lastOffRadius"] = ", {km} კმ რადიუსში",
        ["lastOffConfirm"] = "გამორთვა",
        ["lastOffCancel"] = "გაუქმება",
    };

    /// <summary>
    /// Turkish, with the same key set as En. Each template keeps the same {name}, {tariff},
    /// {radius} and {km} tokens as its English counterpart, so one Fill call works for any
    /// language.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["enabled"] = "Bölge açık",
        ["offHint"] = "Bölge kapalı: ücreti ve sınırları saklanır, ancak içindeki adresler için teslimat hesaplanmaz ve kabul edilmez.",
        ["allOff"] = "Tüm bölgeler kapalı — genel teslimat ücreti geçerli.",
        ["turnedOff"] = "«{name}» kapatıldı",
        ["turnedOn"] = "«{name}» açıldı",
        ["undo"] = "Geri al",
        ["notSaved"] = "«{name}» bölgesi: kaydedilmedi. Bağlantıyı kontrol edip tekrar deneyin.",
        ["gone"] = "«{name}» bölgesi web yönetiminde değiştirildi — ekranı yeniden açın.",
        ["hint"] = "Bölgeler burada açılıp kapatılabilir; ücret, minimum ve sınırlar web yönetiminde düzenlenir.",
        ["lastOffTitle"] = "Son bölge kapatılsın mı?",
        ["lastOffText"] = "Teslimat tüm adreslere genel ücretle kabul edilecek: {tariff}{radius}. Teslimat siparişi almamak için «teslimat» kanalında sipariş alımını duraklatın.",
        ["lastOffFree"] = "ücretsiz",
        ["lastOffKm"] = "mesafeye göre",
        ["lastOffRadius"] = ", {km} km yarıçapında",
        ["lastOffConfirm"] = "Kapat",
        ["lastOffCancel"] = "Vazgeç",
    };

    /// <summary>
    /// These must stay below the table fields. Moved above them, they would be built while those
    /// fields were still null, and every lookup would fail.
    /// </summary>
    internal static readonly ZoneToggleText EnLabels = new(En);
    internal static readonly ZoneToggleText Ru = new(RuTable);
    internal static readonly ZoneToggleText Ka = new(KaTable);
    internal static readonly ZoneToggleText Tr = new(TrTable);
}
