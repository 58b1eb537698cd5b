/*
 * Serves the localized labels for the option-stop sheet. ForLocale picks one of three shared,
 * prebuilt instances from the language prefix of a locale code. Each property looks up its key in
 * that instance's table and falls back to the English table when the key is absent. Several of the
 * returned strings are templates whose {name}-style placeholders callers fill through Fill. All
 * instances are created once in static fields and reused.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.Menu;

/// <summary>
/// Подписи листа опций. Переводы — английский, русский и грузинский; недостающий ключ
/// и чужая локация — английский. Плейсхолдеры подставляет <see cref="Fill"/>.
/// </summary>
public sealed class OptionStopText
{
    /// <summary>
    /// Table of the chosen language, passed in by one of the static instances below; Table exposes
    /// it unchanged.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;
    private OptionStopText(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// A key missing from the locale table is read from En with the indexer, which throws
    /// KeyNotFoundException if En lacks it too. So every key used by the properties below must
    /// exist in En.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>Ключ перевода → текст.</summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Each property maps to one key. Hint takes {loc} and {term}, HintSingle and Stopped take
    /// {term}, OtherLocations takes {n}, NotSaved takes {name} and {reason}, and Stopped, Restored,
    /// NotLanded and SheetTitle take {name}; these go through Fill.
    /// </summary>
    public string Title => T("title");
    public string Hint => T("hint");
    public string HintSingle => T("hintSingle");
    public string OnSale => T("onSale");
    public string OnStop => T("onStop");
    public string More => T("more");
    public string OtherLocations => T("otherLocations");
    public string Unsaved => T("unsaved");
    public string Stopped => T("stopped");
    public string Restored => T("restored");
    public string Queued => T("queued");
    public string NotSaved => T("notSaved");
    public string NotLanded => T("notLanded");
    public string OfflineReason => T("offlineReason");
    public string SheetTitle => T("sheetTitle");
    public string Apply => T("apply");
    public string Change => T("change");
    public string Restore => T("restore");
    public string Cancel => T("cancel");

    /// <summary>
    /// Pairs are applied in order, each replacing every "{Key}" occurrence, and a null value
    /// becomes an empty string. A placeholder with no matching pair stays in the text literally.
    /// Example: Fill("{name}: stopped · {term}", ("name", "Cola"), ("term", "till 18:00")) gives
    /// "Cola: stopped · till 18:00".
    /// </summary>
    public static string Fill(string template, params (string Key, object Value)[] pairs)
    {
        var s = template;
        foreach (var (k, v) in pairs) s = s.Replace("{" + k + "}", v?.ToString() ?? "");
        return s;
    }

    /// <summary>
    /// A null code is treated as empty and resolves to English. Matching is a case-insensitive
    /// prefix test, so "ru-RU" gives Ru, "KA" gives Ka, and "en-US", "de" or "" give EnLabels.
    /// </summary>
    public static OptionStopText ForLocale(string code)
    {
        var tag = (code ?? "").ToLowerInvariant();
        if (tag.StartsWith("ru", StringComparison.Ordinal)) return Ru;
        if (tag.StartsWith("ka", StringComparison.Ordinal)) return Ka;
        return EnLabels;
    }

    /// <summary>
    /// Reference table and the fallback for the other two; it must hold every key the properties
    /// read.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Options in stock",
        ["hint"] = "Tap — stop the option at {loc} {term}. Long press — where and for how long. Applies at once, no need to tap Save.",
        ["hintSingle"] = "Tap — stop the option {term}. Long press — for how long. Applies at once, no need to tap Save.",
        ["onSale"] = "In stock",
        ["onStop"] = "Stopped",
        ["more"] = "Where and for how long",
        ["otherLocations"] = "also stopped in {n} other locations",
        ["unsaved"] = "New options can be stopped after you save the card.",
        ["stopped"] = "{name}: stopped · {term}",
        ["restored"] = "{name}: back in stock",
        ["queued"] = "No connection — the change will be sent when it's back.",
        ["notSaved"] = "{name}: not saved — {reason}",
        ["notLanded"] = "{name}: the server did not confirm the change. Open the item again and check.",
        ["offlineReason"] = "check the connection",
        ["sheetTitle"] = "Stop: {name}",
        ["apply"] = "Stop",
        ["change"] = "Change",
        ["restore"] = "Back in stock",
        ["cancel"] = "Cancel",
    };

    /// <summary>
    /// Uses the same keys and placeholder names as En, because callers pass the same Fill pairs
    /// whatever the locale.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "Наличие опций",
        ["hint"] = "Тап — стоп опции в точке «{loc}» {term}. Долгое нажатие — где и на сколько. Действует сразу, «Сохранить» не нужно.",
        ["hintSingle"] = "Тап — стоп опции {term}. Долгое нажатие — на сколько. Действует сразу, «Сохранить» не нужно.",
        ["onSale"] = "В продаже",
        ["onStop"] = "На стопе",
        ["more"] = "Где и на сколько",
        ["otherLocations"] = "ещё на стопе в других точках: {n}",
        ["unsaved"] = "Новые опции можно поставить на стоп после «Сохранить».",
        ["stopped"] = "{name}: на стопе · {term}",
        ["restored"] = "{name}: снова в продаже",
        ["queued"] = "Нет сети — правка уйдёт, когда связь вернётся.",
        ["notSaved"] = "{name}: не сохранилось — {reason}",
        ["notLanded"] = "{name}: сервер не подтвердил правку. Откройте позицию заново и проверьте.",
        ["offlineReason"] = "проверьте связь",
        ["sheetTitle"] = "Стоп: {name}",
        ["apply"] = "На стоп",
        ["change"] = "Изменить",
        ["restore"] = "Вернуть в продажу",
        ["cancel"] = "Отмена",
    };

    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["title"] = "ოფციების ხელმისაწვდომობა",
        ["hint"] = "შეხება — ოფციის სტოპი ობიექტში „{loc}“ {term}. ხანგრძლივი დაჭერა — სად და რამდენ ხანს. მოქმედებს მაშინვე, „შენახვა“ საჭირო არ არის.",
        ["hintSingle"] = "შეხება — ოფციის სტოპი {term}. ხანგრძლივი დაჭერა — რამდენ ხანს. მოქმედებს მაშინვე, „შენახვა“ საჭირო არ არის.",
        ["onSale"] = "იყიდება",
        ["onStop"] = "სტოპშია",
        ["more"] = "სად და რამდენ ხანს",
        ["otherLocations"] = "სტოპშია კიდევ სხვა ობიექტებში: {n}",
        ["unsaved"] = "ახალი ოფციების სტოპზე დაყენება შესაძლებელია „შენახვის“ შემდეგ.",
        ["stopped"] = "{name}: სტოპშია · {term}",
        ["restored"] = "{name}: ისევ იყიდება",
        ["queued"] = "კავშირი არ არის — ცვლილება გაიგზავნება, როცა აღდგება.",
        ["notSaved"] = "{name}: ვერ შეინახა — {reason}",
        ["notLanded"] = "{name}: სერვერმა ცვლილება ვერ დაადასტურა. გახსენით პოზიცია ხელახლა და შეამოწმეთ.",
        ["offlineReason"] = "შეამოწმეთ კავშირი",
        ["sheetTitle"] = "სტოპი: {name}",
        ["apply"] = "სტოპზე",
        ["change"] = "შეცვლა",
        ["restore"] = "ისევ გაყიდვაში",
        ["cancel"] = "გაუქმება",
    };

    /// <summary>
    /// Static initializers run in textual order, so the three tables above are already assigned
    /// here; declaring these instances before the tables would hand null to the constructor.
    /// </summary>
    internal static readonly OptionStopText EnLabels = new(En);
    internal static readonly OptionStopText Ru = new(RuTable);
    internal static readonly OptionStopText Ka = new(KaTable);
}
