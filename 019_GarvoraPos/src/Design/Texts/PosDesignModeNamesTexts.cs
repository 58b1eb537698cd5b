using System;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Design.Texts;

/// <summary>Названия окон, зон, списков, видов, плотностей и отказов редактора экрана.</summary>
///
/// <remarks>
/// <para>
/// Окна и зоны приходят <b>кодами приложения</b>: <c>sale</c>, <c>payment</c>, <c>openBills</c>.
/// Имя по коду дают <see cref="WindowName"/> и <see cref="ZoneName"/>, одно имя в одну строку,
/// как списки и виды.
/// </para>
/// </remarks>
public sealed class PosDesignModeNamesTexts
{
    /// <summary>
    /// Every property reads through _t on each access and caches nothing, so the names follow
    /// whatever _t returns at that moment.
    /// </summary>
    private readonly PosText _t;

    /// <param name="text">null — английский.</param>
    public PosDesignModeNamesTexts(PosText? text = null)
    {
        // A null argument means PosText.En, so _t is never null and every lookup below has a
        // source. Each lookup carries its English wording as the second argument.
        _t = text ?? PosText.En;
    }

    #region «» › окна

    /// <summary>«» › окна.</summary>
    public string WindowSale => _t["DesignModeNamesWindowSale", "Sale screen"];

    /// <summary>Диалог оплаты. «» › окна.</summary>
    public string WindowPayment => _t["DesignModeNamesWindowPayment", "Payment"];

    /// <summary>«» › окна.</summary>
    public string WindowOpenBills => _t["DesignModeNamesWindowOpenBills", "Open bills"];

    /// <summary>«» › окна.</summary>
    public string WindowReceipts => _t["DesignModeNamesWindowReceipts", "Receipts and refunds"];

    /// <summary>«» › окна.</summary>
    public string WindowCashShift => _t["DesignModeNamesWindowCashShift", "Shift"];

    /// <summary>«» › окна.</summary>
    public string WindowHall => _t["DesignModeNamesWindowHall", "Hall"];

    /// <summary>«» › окна.</summary>
    public string WindowOnlineOrders => _t["DesignModeNamesWindowOnlineOrders", "Online orders"];

    /// <summary>«» › окна.</summary>
    public string WindowDeviceMenu => _t["DesignModeNamesWindowDeviceMenu", "Device menu"];

    /// <summary>«» › окна.</summary>
    public string WindowDialogs => _t["DesignModeNamesWindowDialogs", "Dialogs"];

    /// <summary>«» › окна.</summary>
    public string WindowCustomerScreen => _t["DesignModeNamesWindowCustomerScreen", "Customer screen"];

    /// <summary>«» › окна.</summary>
    public string WindowSignInLocks => _t["DesignModeNamesWindowSignInLocks", "Sign-in and locks"];

    /// <summary>«» › окна.</summary>
    public string WindowMoneySteps => _t["DesignModeNamesWindowMoneySteps", "Money steps"];

    /// <summary>«» › окна.</summary>
    public string WindowOwnSettingsWindows => _t["DesignModeNamesWindowOwnSettingsWindows", "Slips and keypad"];

    #endregion

    #region «» › зоны

    /// <summary>«» › зоны.</summary>
    public string ZoneNameMenuBar => _t["DesignModeNamesZoneNameMenuBar", "Menu toolbar (next to search)"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameMenuMore => _t["DesignModeNamesZoneNameMenuMore", "“More” menu"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameMenuBlocks => _t["DesignModeNamesZoneNameMenuBlocks", "Menu panel"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameTicketHeader => _t["DesignModeNamesZoneNameTicketHeader", "Ticket header"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameTicketBar => _t["DesignModeNamesZoneNameTicketBar", "Ticket actions"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameTicketMore => _t["DesignModeNamesZoneNameTicketMore", "Ticket “⋯” menu"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameTicketBlocks => _t["DesignModeNamesZoneNameTicketBlocks", "Ticket"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNamePayment => _t["DesignModeNamesZoneNamePayment", "Payment window"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameFunctionPad => _t["DesignModeNamesZoneNameFunctionPad", "Quick keys panel"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNamePayMethods => _t["DesignModeNamesZoneNamePayMethods", "Payment methods"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNamePayDone => _t["DesignModeNamesZoneNamePayDone", "After payment"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameOpenBillsTools => _t["DesignModeNamesZoneNameOpenBillsTools", "Buttons above bills"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameReceiptsFilters => _t["DesignModeNamesZoneNameReceiptsFilters", "Receipt filters"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameReceiptRow => _t["DesignModeNamesZoneNameReceiptRow", "Receipt actions"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameShiftActions => _t["DesignModeNamesZoneNameShiftActions", "Shift actions"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameDaySummaryBlocks => _t["DesignModeNamesZoneNameDaySummaryBlocks", "Day summary"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameShiftTasks => _t["DesignModeNamesZoneNameShiftTasks", "Shift tasks"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameHallTabs => _t["DesignModeNamesZoneNameHallTabs", "Hall tabs"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameHallTableActions => _t["DesignModeNamesZoneNameHallTableActions", "Table actions"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameHallReservationActions => _t["DesignModeNamesZoneNameHallReservationActions", "Reservation actions"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameHallCallActions => _t["DesignModeNamesZoneNameHallCallActions", "Calls"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameOnlineTools => _t["DesignModeNamesZoneNameOnlineTools", "Order filters"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameOnlineRow => _t["DesignModeNamesZoneNameOnlineRow", "Order actions"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameDeliveryTicket => _t["DesignModeNamesZoneNameDeliveryTicket", "Delivery slip"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameDeviceMenuOperations => _t["DesignModeNamesZoneNameDeviceMenuOperations", "Operations"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameDeviceMenuMore => _t["DesignModeNamesZoneNameDeviceMenuMore", "More in the menu"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameDeviceMenuSettings => _t["DesignModeNamesZoneNameDeviceMenuSettings", "Settings"];

    /// <summary>«» › зоны.</summary>
    public string ZoneNameDeviceMenuRequired => _t["DesignModeNamesZoneNameDeviceMenuRequired", "Always in the menu"];

    #endregion

    #region «» › списки

    /// <summary>«» › списки.</summary>
    public string ListNameTicketLines => _t["DesignModeNamesListNameTicketLines", "Ticket lines"];

    /// <summary>«» › списки.</summary>
    public string ListNameOpenBills => _t["DesignModeNamesListNameOpenBills", "Open bills"];

    /// <summary>«» › списки.</summary>
    public string ListNameReceipts => _t["DesignModeNamesListNameReceipts", "Receipts"];

    /// <summary>«» › списки.</summary>
    public string ListNameTables => _t["DesignModeNamesListNameTables", "Tables"];

    /// <summary>«» › списки.</summary>
    public string ListNameOnlineOrders => _t["DesignModeNamesListNameOnlineOrders", "Online orders"];

    #endregion

    #region «» › виды

    /// <summary>«» › виды.</summary>
    public string ViewKindList => _t["DesignModeNamesViewKindList", "List"];

    /// <summary>«» › виды.</summary>
    public string ViewKindTiles => _t["DesignModeNamesViewKindTiles", "Tiles"];

    /// <summary>«» › виды.</summary>
    public string ViewKindTable => _t["DesignModeNamesViewKindTable", "Table"];

    /// <summary>«» › виды.</summary>
    public string ViewKindPlan => _t["DesignModeNamesViewKindPlan", "Hall plan"];

    #endregion

    #region «» › плотности

    /// <summary>«» › плотности.</summary>
    public string DensityCompact => _t["DesignModeNamesDensityCompact", "Compact"];

    /// <summary>«» › плотности.</summary>
    public string DensityNormal => _t["DesignModeNamesDensityNormal", "Normal"];

    /// <summary>«» › плотности.</summary>
    public string DensityComfortable => _t["DesignModeNamesDensityComfortable", "Comfortable"];

    #endregion

    #region «» › флажки без квадратика

    /// <summary>«» › флажки без квадратика.</summary>
    public string FlagRefMissingDish => _t["DesignModeNamesFlagRefMissingDish", "The item was removed — pick another or delete the button"];

    /// <summary>«» › флажки без квадратика.</summary>
    public string FlagRefMissingCategory => _t["DesignModeNamesFlagRefMissingCategory", "The category was removed — pick another or delete the button"];

    /// <summary>«» › флажки без квадратика.</summary>
    public string FlagRefMissingQuickSet => _t["DesignModeNamesFlagRefMissingQuickSet", "The ★ set was removed — pick another or delete the button"];

    /// <summary>«» › флажки без квадратика.</summary>
    public string FlagRefMissingLink => _t["DesignModeNamesFlagRefMissingLink", "The link was removed — pick another or delete the button"];

    #endregion

    #region «» › отказы

    /// <summary>«» › отказы.</summary>
    public string RefuseUnknownElement => _t["DesignModeNamesRefuseUnknownElement", "This register version doesn’t know this button"];

    /// <summary>«{name}» — имя кнопки.</summary>
    public string RefuseZoneNotAllowed => _t["DesignModeNamesRefuseZoneNotAllowed", "“{name}” can’t go here"];

    /// <summary>«» › отказы.</summary>
    public string RefuseAlreadyPlaced => _t["DesignModeNamesRefuseAlreadyPlaced", "Already on screen — rearrange it"];

    /// <summary>«{reason}» — строка <c>DesignModeFlagRequired</c>.</summary>
    public string RefuseRequired => _t["DesignModeNamesRefuseRequired", "This button can’t be hidden: {reason}"];

    /// <summary>«» › отказы.</summary>
    public string RefuseFixedOrder => _t["DesignModeNamesRefuseFixedOrder", "The screen sets the order here — you can only hide or show"];

    /// <summary>«{where}» — где.</summary>
    public string RefusePinned => _t["DesignModeNamesRefusePinned", "The place is fixed: {where}"];

    /// <summary>«» › отказы.</summary>
    public string RefuseNotResizable => _t["DesignModeNamesRefuseNotResizable", "Size doesn’t change in a menu — put the button in a row"];

    /// <summary>«» › отказы.</summary>
    public string RefuseMoney => _t["DesignModeNamesRefuseMoney", "A money button can’t be smaller than normal"];

    /// <summary>«» › отказы.</summary>
    public string RefuseOnPad => _t["DesignModeNamesRefuseOnPad", "The panel grid sets the key size"];

    /// <summary>«» › отказы.</summary>
    public string RefuseNotOnPad => _t["DesignModeNamesRefuseNotOnPad", "The button isn’t on the key panel"];

    /// <summary>«» › отказы.</summary>
    public string RefuseIcon => _t["DesignModeNamesRefuseIcon", "No such icon — pick one from the list"];

    /// <summary>«» › отказы.</summary>
    public string RefuseLabel => _t["DesignModeNamesRefuseLabel", "The label can’t be empty"];

    /// <summary>«» › отказы.</summary>
    public string RefuseList => _t["DesignModeNamesRefuseList", "This list has no such view or field"];

    /// <summary>«» › отказы.</summary>
    public string RefuseCatalog => _t["DesignModeNamesRefuseCatalog", "No such catalog setting"];

    /// <summary>«» › отказы.</summary>
    public string RefuseGeometry => _t["DesignModeNamesRefuseGeometry", "No such screen value"];

    /// <summary>«» › отказы.</summary>
    public string RefuseButtonKind => _t["DesignModeNamesRefuseButtonKind", "This kind of own button isn’t supported"];

    /// <summary>«» › отказы.</summary>
    public string RefuseRef => _t["DesignModeNamesRefuseRef", "The item (category, set, link) no longer exists"];

    /// <summary>«» › отказы.</summary>
    public string RefuseLimit => _t["DesignModeNamesRefuseLimit", "Already 40 own buttons"];

    /// <summary>«» › отказы.</summary>
    public string RefuseNotSupported => _t["DesignModeNamesRefuseNotSupported", "This register can’t do that"];

    #endregion

    #region развёртка кодов

    /// <summary>Имя окна по коду.</summary>
    /// <returns>null, если код неизвестен.</returns>
    public string? WindowName(string? code) => code switch
    {
        "sale" => WindowSale,
        "payment" => WindowPayment,
        "openBills" => WindowOpenBills,
        "receipts" => WindowReceipts,
        "cashShift" => WindowCashShift,
        "hall" => WindowHall,
        "onlineOrders" => WindowOnlineOrders,
        "deviceMenu" => WindowDeviceMenu,
        "dialogs" => WindowDialogs,
        "customerScreen" => WindowCustomerScreen,
        "signInLocks" => WindowSignInLocks,
        "moneySteps" => WindowMoneySteps,
        "ownSettingsWindows" => WindowOwnSettingsWindows,
        _ => null,
    };

    /// <summary>Имя зоны по коду.</summary>
    /// <returns>null, если код неизвестен.</returns>
    public string? ZoneName(string? code) => code switch
    {
        // меню продажи
        "menuBar" => ZoneNameMenuBar,
        "menuMore" => ZoneNameMenuMore,
        "menuBlocks" => ZoneNameMenuBlocks,
        // заказ
        "ticketHeader" => ZoneNameTicketHeader,
        "ticketBar" => ZoneNameTicketBar,
        "ticketMore" => ZoneNameTicketMore,
        "ticketBlocks" => ZoneNameTicketBlocks,
        // оплата
        "payment" => ZoneNamePayment,
        "functionPad" => ZoneNameFunctionPad,
        "payMethods" => ZoneNamePayMethods,
        "payDone" => ZoneNamePayDone,
        // открытые чеки / чеки и возвраты
        "openBillsTools" => ZoneNameOpenBillsTools,
        "receiptsFilters" => ZoneNameReceiptsFilters,
        "receiptRow" => ZoneNameReceiptRow,
        // смена
        "shiftActions" => ZoneNameShiftActions,
        "daySummaryBlocks" => ZoneNameDaySummaryBlocks,
        "shiftTasks" => ZoneNameShiftTasks,
        // зал
        "hallTabs" => ZoneNameHallTabs,
        "hallTableActions" => ZoneNameHallTableActions,
        "hallReservationActions" => ZoneNameHallReservationActions,
        "hallCallActions" => ZoneNameHallCallActions,
        // онлайн-заказы / доставка
        "onlineTools" => ZoneNameOnlineTools,
        "onlineRow" => ZoneNameOnlineRow,
        "deliveryTicket" => ZoneNameDeliveryTicket,
        // меню устройства
        "deviceMenuOperations" => ZoneNameDeviceMenuOperations,
        "deviceMenuMore" => ZoneNameDeviceMenuMore,
        "deviceMenuSettings" => ZoneNameDeviceMenuSettings,
        "deviceMenuRequired" => ZoneNameDeviceMenuRequired,
        _ => null,
    };

    /// <summary>Имя списка по коду.</summary>
    /// <returns>null, если код неизвестен.</returns>
    public string? ListName(string? code) => code switch
    {
        "ticketLines" => ListNameTicketLines,
        "openBills" => ListNameOpenBills,
        "receipts" => ListNameReceipts,
        "tables" => ListNameTables,
        "onlineOrders" => ListNameOnlineOrders,
        _ => null,
    };

    /// <summary>Имя вида по коду.</summary>
    /// <returns>null, если код неизвестен.</returns>
    public string? ViewKind(string? code) => code switch
    {
        "list" => ViewKindList,
        "tiles" => ViewKindTiles,
        "table" => ViewKindTable,
        "plan" => ViewKindPlan,
        _ => null,
    };

    /// <summary>Имя плотности по коду.</summary>
    /// <returns>null, если код неизвестен.</returns>
    public string? Density(string? code) => code switch
    {
        "compact" => DensityCompact,
        "normal" => DensityNormal,
        "comfortable" => DensityComfortable,
        _ => null,
    };

    /// <summary>Флажок «ссылка указывает на то, чего больше нет» по виду ссылки.</summary>
    /// <returns>null, если вид неизвестен.</returns>
    public string? RefMissing(string code) => code switch
    {
        "dish" => FlagRefMissingDish,
        "category" => FlagRefMissingCategory,
        "quickSet" => FlagRefMissingQuickSet,
        "link" => FlagRefMissingLink,
        _ => null,
    };

    /// <summary>Слово «почему нельзя» по коду отказа — ещё с дырками.</summary>
    /// <param name="code">Код отказа.</param>
    /// <returns>null, если код неизвестен.</returns>
    public string? RefuseTemplate(string code) => code switch
    {
        "unknownElement" => RefuseUnknownElement,
        "zoneNotAllowed" => RefuseZoneNotAllowed,
        "alreadyPlaced" => RefuseAlreadyPlaced,
        "required" => RefuseRequired,
        "fixedOrder" => RefuseFixedOrder,
        "pinned" => RefusePinned,
        "notResizable" => RefuseNotResizable,
        "money" => RefuseMoney,
        "onPad" => RefuseOnPad,
        "notOnPad" => RefuseNotOnPad,
        "icon" => RefuseIcon,
        "label" => RefuseLabel,
        "list" => RefuseList,
        "catalog" => RefuseCatalog,
        "geometry" => RefuseGeometry,
        "buttonKind" => RefuseButtonKind,
        "ref" => RefuseRef,
        "limit" => RefuseLimit,
        "notSupported" => RefuseNotSupported,
        _ => null,
    };

    /// <summary>То же, что <see cref="RefuseTemplate"/>, только сразу развёрнутое.</summary>
    ///
    /// <param name="code">Код отказа.</param>
    /// <param name="where">Подставится в «{where}».</param>
    /// <param name="name">Подставится в «{name}».</param>
    public string? Refuse(string code, string? where = null, string? name = null)
    {
        // RefuseTemplate keeps returning the text with its holes. Only the string built here gets
        // them filled.
        var template = RefuseTemplate(code);
        // An unknown code gives null rather than a generic message, the same as RefuseTemplate.
        // The reason text is then not looked up at all.
        if (template is null)
            return null;

        // The reason is always passed, read from DesignModeFlagRequired with an English fallback,
        // so {reason} in the "required" template is filled unless that text is blank. Only where
        // and name depend on the caller. A template without a given hole ignores that argument.
        return PosDesignRefuseText.Apply(template, where, name, _t["DesignModeFlagRequired", "Required — the register can’t work without it"]);
    }

    #endregion
}

/// <summary>Подстановка в слова об отказе.</summary>
public static partial class PosDesignRefuseText
{
    /// <summary>Дырка вместе с той частью фразы, к которой она приклеена: «слова», «слова-дырка», «, слова».
    ///
    /// <para>Незаполненная дырка уходит целиком, без пустых кавычек и двойного пробела.</para></summary>
    [GeneratedRegex(@"\s*[:：]\s*\{(?:where|name|reason)\}|[“«„""「]\{(?:where|name|reason)\}[”»“""」]\s*|\{(?:where|name|reason)\}\s*",
        RegexOptions.CultureInvariant)]
    private static partial Regex Hole();

    /// <returns>Слово без пустых дырок и висячих знаков препинания.</returns>
    public static string Apply(string template, string? where, string? name, string reason)
    {
        // A template with no holes passes through the replacements unchanged and is only trimmed.
        var text = template;
        // Null, empty or whitespace-only values are not substituted. The hole stays so the pattern
        // below can remove it together with its colon or quotes, instead of leaving "“ ”" or a
        // dangling ": ". Ordinal matching needs the exact lower-case braces, and every occurrence
        // is replaced.
        if (!string.IsNullOrWhiteSpace(where))
            text = text.Replace("{where}", where, StringComparison.Ordinal);
        // This runs after where, so a where value that contains "{name}" gets that filled as well.
        if (!string.IsNullOrWhiteSpace(name))
            text = text.Replace("{name}", name, StringComparison.Ordinal);
        // A blank reason is not substituted. "This button can’t be hidden: {reason}" then loses ":
        // {reason}" and reads "This button can’t be hidden".
        if (!string.IsNullOrWhiteSpace(reason))
            text = text.Replace("{reason}", reason, StringComparison.Ordinal);

        // Removes every hole still left, along with the text attached to it. That can be a colon
        // (ASCII or full-width) with the spaces around it, or quote marks touching the braces plus
        // the spaces after them. Otherwise only the trailing spaces go. With no where, "The place
        // is fixed: {where}" becomes "The place is fixed". With no name, "“{name}” can’t go here"
        // becomes "can’t go here". Trim then drops the space a bare hole leaves at an end: "words
        // {where}" becomes "words". Only where, name and reason count as holes, and other braces
        // stay. Quote marks separated from the braces by a space are not removed. Substitution
        // runs first, so a filled-in value that itself contains one of these holes loses it here
        // too.
        return Hole().Replace(text, "").Trim();
    }
}
