/*
 * Supplies the item card's stop-list, time-zone and menu-membership labels in one of three
 * languages. ForLocale picks one of three shared instances by the locale code's prefix. Each
 * property looks its key up in that instance's table through T, falling back to the English table.
 * Callers pass templated labels through Fill to put the location name, time zone, reason or price
 * in place. The instances are built once from static tables and never change, so cards can share
 * them.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.Menu;

/// <summary>
/// Labels of the item card's stop-list, term time zone and per-location
/// menu membership rows, in English, Russian and Georgian. A key missing from
/// a locale's table falls back to the English text. Templates carry named
/// placeholders ({loc}, {tz}, {reason}, {price}) filled by <see cref="Fill"/>.
/// </summary>
public sealed class CardAvailabilityText
{
    /// <summary>
    /// The locale's key-to-template table, fixed at construction; it may hold fewer keys than the
    /// English table, and T covers the gaps.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    /// <summary>
    /// Each property reads one fixed key through T, so a label's text is decided only by which
    /// table the instance holds.
    /// </summary>
    public string StopHint => T("stopHint");
    public string NewItemStop => T("newItemStop");
    /// <summary>{loc} — the location's name, {tz} — its time zone.</summary>
    public string TzLine => T("tzLine");
    /// <summary>
    /// Membership-row labels: memberTitle, memberQueued, memberAdded, memberRemoved and
    /// memberNotSaved carry {loc}, and memberNotSaved also carries {reason}; the others are plain
    /// text.
    /// </summary>
    public string MemberTitle => T("memberTitle");
    public string MemberOn => T("memberOn");
    public string MemberOff => T("memberOff");
    public string MemberHint => T("memberHint");
    public string MemberShared => T("memberShared");
    public string MemberQueued => T("memberQueued");
    public string MemberLast => T("memberLast");
    public string MemberAdded => T("memberAdded");
    public string MemberRemoved => T("memberRemoved");
    public string MemberNotSaved => T("memberNotSaved");
    public string MemberNotLanded => T("memberNotLanded");
    public string PriceBase => T("priceBase");
    public string NotInMenu => T("notInMenu");

    /// <summary>
    /// Private, so the only instances are the three static ones at the bottom, and ForLocale is the
    /// way to get one.
    /// </summary>
    private CardAvailabilityText(IReadOnlyDictionary<string, string> t) { _t = t; }

    /// <summary>
    /// Every key a property asks for has an English entry, so the fallback lookup finds it; a key
    /// absent from both tables would throw KeyNotFoundException rather than return an empty label.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>
    /// Exposes the raw table so code in the same assembly can compare locale tables key by key.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Pairs are applied in the order given, ordinally and case-sensitively; a placeholder with no
    /// matching pair stays in the text as written.
    /// </summary>
    public static string Fill(string template, params (string key, object? value)[] pairs)
    {
        var s = template;
        // A null value becomes an empty string. For example, Fill(MemberAdded, ("loc", "Center"))
        // on the English table gives "Added to the menu of Center".
        foreach (var (k, v) in pairs)
            s = s.Replace("{" + k + "}", v?.ToString() ?? "", StringComparison.Ordinal);
        return s;
    }

    public static CardAvailabilityText ForLocale(string? code)
    {
        // Null becomes an empty code, and lowercasing lets "RU" or "Ka-GE" match the prefixes
        // below.
        var c = (code ?? "").ToLowerInvariant();
        if (c.StartsWith("ru", StringComparison.Ordinal)) return Ru;
        if (c.StartsWith("ka", StringComparison.Ordinal)) return Ka;
        // Any other code, including empty, gets English.
        return EnLabels;
    }

    /// <summary>
    /// The fallback for every locale, so it has to hold every key the properties read; a new label
    /// needs an entry here first.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["stopHint"] = "Applies at once, like the button in the list — no need to tap Save.",
        ["newItemStop"] = "A new item: the stop is saved with the card, in all locations.",
        ["tzLine"] = "The term follows the clock of {loc}: {tz}",

        ["memberTitle"] = "In the menu of {loc}",
        ["memberOn"] = "In the menu",
        ["memberOff"] = "Not in the menu",
        ["memberHint"] = "Off — guests and the till of this location no longer see the item. Other locations keep it. Applies at once.",
        ["memberShared"] = "Shared item: it is in the menu of every location. Choose locations for it in the web admin.",
        ["memberQueued"] = "Waiting for network — the menu of {loc} will change when the connection is back.",
        ["memberLast"] = "This is the only location with the item — after this it is in no location's menu.",
        ["memberAdded"] = "Added to the menu of {loc}",
        ["memberRemoved"] = "Removed from the menu of {loc}",
        ["memberNotSaved"] = "In the menu of {loc}: not saved — {reason}",
        ["memberNotLanded"] = "the server did not confirm the change — the location menu may still be as before. Open the item again and check.",
        ["priceBase"] = "base {price}",
        ["notInMenu"] = "not in the menu",
    };

    /// <summary>
    /// Russian texts keep the same placeholder names as English, since Fill matches them literally.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["stopHint"] = "Действует сразу, как кнопка в списке, — «Сохранить» не нужно.",
        ["newItemStop"] = "Новая позиция: стоп сохранится вместе с карточкой, во всех точках.",
        ["tzLine"] = "Срок — по часам точки «{loc}»: {tz}",

        ["memberTitle"] = "Есть в меню точки «{loc}»",
        ["memberOn"] = "В меню",
        ["memberOff"] = "Нет в меню",
        ["memberHint"] = "Выключено — гости и касса этой точки позицию не видят. Остальные точки — как были. Действует сразу.",
        ["memberShared"] = "Общая позиция: она есть в меню каждой точки. Выбрать для неё точки можно в веб-админке.",
        ["memberQueued"] = "Ждёт сети — меню точки «{loc}» изменится, когда появится связь.",
        ["memberLast"] = "Это единственная точка с позицией — после снятия её не будет ни в одном меню точки.",
        ["memberAdded"] = "Добавлена в меню точки «{loc}»",
        ["memberRemoved"] = "Убрана из меню точки «{loc}»",
        ["memberNotSaved"] = "Меню точки «{loc}»: не сохранилось — {reason}",
        ["memberNotLanded"] = "сервер не подтвердил правку — меню точки может остаться прежним. Откройте позицию заново и проверьте.",
        ["priceBase"] = "базовая {price}",
        ["notInMenu"] = "нет в меню",
    };

    /// <summary>
    /// Georgian texts use the same keys and placeholders as the English table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["stopHint"] = "მოქმედებს მაშინვე, როგორც ღილაკი სიაში — „შენახვა“ საჭირო არ არის.",
        ["newItemStop"] = "ახალი პოზიცია: სტოპი შეინახება ბარათთან ერთად, ყველა ობიექტში.",
        ["tzLine"] = "ვადა — ობიექტის „{loc}“ საათით: {tz}",

        ["memberTitle"] = "არის ობიექტის „{loc}“ მენიუში",
        ["memberOn"] = "მენიუშია",
        ["memberOff"] = "მენიუში არ არის",
        ["memberHint"] = "გამორთულია — ამ ობიექტის სტუმრები და სალარო პოზიციას ვეღარ ხედავენ. სხვა ობიექტები — უცვლელად. მოქმედებს მაშინვე.",
        ["memberShared"] = "საერთო პოზიცია: ის ყველა ობიექტის მენიუშია. ობიექტების არჩევა შეიძლება ვებ-ადმინკაში.",
        ["memberQueued"] = "ელოდება ქსელს — ობიექტის „{loc}“ მენიუ შეიცვლება, როცა კავშირი აღდგება.",
        ["memberLast"] = "ეს ერთადერთი ობიექტია ამ პოზიციით — მოხსნის შემდეგ ის არცერთი ობიექტის მენიუში აღარ იქნება.",
        ["memberAdded"] = "დაემატა ობიექტის „{loc}“ მენიუს",
        ["memberRemoved"] = "მოიხსნა ობიექტის „{loc}“ მენიუდან",
        ["memberNotSaved"] = "ობიექტის „{loc}“ მენიუ: ვერ შეინახა — {reason}",
        ["memberNotLanded"] = "სერვერმა ცვლილება ვერ დაადასტურა — ობიექტის მენიუ შეიძლება იგივე დარჩეს. გახსენით პოზიცია ხელახლა და შეამოწმეთ.",
        ["priceBase"] = "საბაზისო {price}",
        ["notInMenu"] = "მენიუში არ არის",
    };

    /// <summary>
    /// Static initializers run in textual order, so the three tables above are already assigned
    /// when these instances capture them; declared above the tables, they would hold null and every
    /// label lookup would fail.
    /// </summary>
    internal static readonly CardAvailabilityText EnLabels = new(En);
    internal static readonly CardAvailabilityText Ru = new(RuTable);
    internal static readonly CardAvailabilityText Ka = new(KaTable);
}
