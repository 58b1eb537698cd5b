/*
 * Supplies the user-facing strings for the register's choice controls (group names, style names,
 * tooltips, remember and auto-by-table labels). It also resolves a locale tag to one of a few
 * fixed translations. Callers get a set from ForLocale, then read properties directly or use the
 * helper methods, which substitute the {group}, {value} and {style} placeholders. Any text not
 * given when the record is built keeps its English default.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Design.Texts;

/// <summary>
/// Translations pass these parameters by position, so adding or reordering parameters shifts every
/// translated string after that point; any trailing parameters a translation leaves out keep their
/// English default.
/// </summary>
public sealed record PosChoiceTexts(
    string OrderType = "Order type",
    string ServiceMode = "Mode",
    string Table = "Table",
    string QtyMultiplier = "Quantity ×N",
    string StickyVariant = "Variant first",
    string Current = "{group}: {value}",
    string Change = "Change: {group}",
    string ArrowTip = "Other options — click ▾, right-click, hold, or Alt+↓",
    string LockedTip = "This order type is fixed for the order",
    string StyleTitle = "Look",
    string StyleLegacy = "As before",
    string StyleSegments = "Buttons",
    string StyleSplit = "Multi-button",
    string StyleSheet = "List button",
    string StyleButton = "One button",
    string StyleSplitHint = "Last choice + ▾ for the list",
    string StyleSheetHint = "Current value ▾ opens the list",
    string Remember = "Remember the choice until the shift closes",
    string RememberHint = "New tickets of this register start with it until the cash shift closes",
    string NoRoom = "Does not fit here — shown as “{style}”",
    string NotSupported = "This register cannot show “{style}” yet",
    string NotInRow = "In a menu the group is shown as before",
    string Other = "Other…",
    string StylePinned = "Pinned + More",
    string StylePinnedHint = "1–2 frequent options as buttons, the rest under “More ▾”",
    string More = "More",
    string MoreName = "Other options: {group}",
    string PinnedTitle = "Pinned options",
    string AutoMark = "By table",
    string AutoUndo = "Undo",
    string AutoMarkName = "{value} — set by choosing a table",
    string AutoTable = "“Dine-in” when a table is chosen")
{
    /// <summary>Подстановка без новых параметров в каждом вызывающем месте.</summary>
    public static string Fill(string text, string key, string value) =>
        text.Replace("{" + key + "}", value, System.StringComparison.Ordinal);

    // Unknown ids fall through and are returned unchanged, so a new group still shows its raw id
    // instead of failing.
    public string GroupName(string id) => id switch
    {
        "orderType" => OrderType,
        "serviceMode" => ServiceMode,
        "table" => Table,
        "qtyMultiplier" => QtyMultiplier,
        "stickyVariant" => StickyVariant,
        _ => id
    };

    // Fills {group} before {value}, so a group name that itself contains "{value}" would also be
    // replaced; for example group "Table" and value "5" give "Table: 5".
    public string CurrentName(string group, string value) =>
        Fill(Fill(Current, "group", group), "value", value);

    // For example, with the English text and group "Mode" this gives "Change: Mode".
    public string ChangeName(string group) => Fill(Change, "group", group);

    // Any unrecognised style, including null, is labelled with the legacy "As before" text instead
    // of throwing.
    public string StyleName(string style) => style switch
    {
        "segments" => StyleSegments,
        "split" => StyleSplit,
        "sheet" => StyleSheet,
        "button" => StyleButton,
        "pinned" => StylePinned,
        _ => StyleLegacy
    };

    // Builds a new collection from the table's keys on every read, currently "en", "ru" and "ka".
    public static IReadOnlyCollection<string> Locales => [.. Table_.Keys];

    /// <summary>Точный язык → его часть до «-» или «_» → английский.</summary>
    public static PosChoiceTexts ForLocale(string locale)
    {
        // Null becomes empty, and the tag is lowercased because the table's keys are lowercase and
        // compared ordinally; "ru-RU" becomes "ru-ru".
        var key = (locale ?? "").Trim().ToLowerInvariant();
        // An exact match is tried first, then the part before the first '-' or '_' ("ru-ru" →
        // "ru"), and finally a fresh all-English instance. The last step covers empty input and
        // unknown languages such as "pt_br".
        return Table_.GetValueOrDefault(key)
            ?? Table_.GetValueOrDefault(key.Split('-', '_')[0])
            ?? new PosChoiceTexts();
    }

    // Each translation must keep the placeholders {group}, {value} and {style} spelled exactly,
    // because Fill matches them with ordinal comparison.
    private static readonly IReadOnlyDictionary<string, PosChoiceTexts> Table_ =
        new Dictionary<string, PosChoiceTexts>(System.StringComparer.Ordinal)
        {
            ["en"] = new(),
            ["ru"] = new(
                "Тип заказа", "Режим", "Стол", "Количество ×N", "Вариант сначала",
                "{group}: {value}", "Изменить: {group}",
                "Другие варианты — ▾, правый клик, удержание или Alt+↓",
                "Тип этого заказа не меняется",
                "Вид", "Как было", "Кнопки", "Мультикнопка", "Кнопка-лист", "Одна кнопка",
                "Последний выбор + ▾ для списка", "Текущее значение ▾ открывает список",
                "Помнить выбор до смены", "Новые чеки этой кассы начинаются с него до закрытия кассовой смены",
                "Здесь не помещается — показана «{style}»", "Эта касса пока не умеет «{style}»",
                "В меню группа показана как раньше", "Другое…",
                "Закреплённые + Ещё", "1–2 частых варианта кнопками, остальные — в «Ещё ▾»",
                "Ещё", "Другие варианты: {group}", "Закреплённые варианты",
                "По столу", "Отменить", "{value} — по выбранному столу", "«В зале» при выборе стола"),
            ["ka"] = new(
                "შეკვეთის ტიპი", "რეჟიმი", "მაგიდა", "რაოდენობა ×N", "ჯერ ვარიანტი",
                "{group}: {value}", "შეცვლა: {group}",
                "სხვა ვარიანტები — ▾, მარჯვენა დაწკაპება, დაჭერა ან Alt+↓",
                "ამ შეკვეთის ტიპი არ იცვლება",
                "იერსახე", "როგორც იყო", "ღილაკები", "მულტიღილაკი", "ღილაკი-სია", "ერთი ღილაკი",
                "ბოლო არჩევანი + ▾ სიისთვის", "მიმდინარე მნიშვნელობა ▾ ხსნის სიას",
                "არჩევანის დამახსოვრება ცვლის დახურვამდე",
                "ამ სალაროს ახალი ჩეკები მისით იწყება სალაროს ცვლის დახურვამდე",
                "აქ არ ეტევა — ნაჩვენებია „{style}“", "ეს სალარო ჯერ ვერ აჩვენებს „{style}“",
                "მენიუში ჯგუფი ნაჩვენებია როგორც ადრე", "სხვა…",
                "მიმაგრებული + მეტი", "1–2 ხშირი ვარიანტი ღილაკებად, დანარჩენი — „მეტი ▾“-ში",
                "მეტი", "სხვა ვარიანტები: {group}", "მიმაგრებული ვარიანტები",
                "მაგიდით", "გაუქმება", "{value} — არჩეული მაგიდის მიხედვით",
                "„დარბაზში“ მაგიდის არჩევისას")
        };
}
