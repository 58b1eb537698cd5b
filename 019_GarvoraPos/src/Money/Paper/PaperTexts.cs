/*
 * Holds the printed label texts for three families of slips, each keyed first by a language code
 * (en, ru, ka) and then by a label key; For picks one language table. Callers read labels with the
 * indexer, which throws on a missing key, so the fallback in For covers only unknown languages,
 * not single missing labels. Braced names such as {time}, {n} and {h} are placeholders;
 * OpenBillsPaper fills {time} and {n} by name through PaperNum.Fill. For example, For(Shift,
 * "ka-GE") resolves to the ka table, and OpenBillsPaper then reads openedAt from it and fills in
 * {time}.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money.Paper;

/// <summary>
/// Every outer and inner dictionary uses ordinal comparison, so keys and language codes match
/// case-sensitively; only the fallback path in For lowercases the code. Within each table the three
/// languages carry the same set of keys. A new label needs an entry in all of them, because For
/// selects one whole language table, and a key absent from that table throws rather than falling
/// back to English. The tables are static readonly, built once when the class is first used, and
/// then shared by every slip.
/// </summary>
public static class PaperTexts
{
    /// <summary>
    /// Guest labels cover the order ticket title, number and footer, the four order channels,
    /// table, the tracking caption, the Wi-Fi network and password texts, the tip lines and the
    /// signature. The en, ru and ka entries each hold the same 17 keys, and none of them carries a
    /// placeholder. The keys table and signature also exist in Shift with their own values; the
    /// tables are looked up separately, so changing one does not change the other.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Guest =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["en"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["orderTicketTitle"] = "YOUR ORDER",
                ["orderNumber"] = "Order",
                ["channelDineIn"] = "Dine in",
                ["channelPickup"] = "Takeaway",
                ["channelDelivery"] = "Delivery",
                ["channelAggregator"] = "Delivery app",
                ["table"] = "Table",
                ["trackCaption"] = "Scan to follow your order",
                ["orderTicketFooter"] = "We will call your number",
                ["wifiTitle"] = "Wi-Fi",
                ["wifiNetwork"] = "Network",
                ["wifiPassword"] = "Password",
                ["wifiOpen"] = "no password",
                ["wifiQrCaption"] = "Point your phone camera at the code to connect",
                ["tipLine"] = "Tip",
                ["tipTotal"] = "Total",
                ["signature"] = "Signature",
            },
            ["ru"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["orderTicketTitle"] = "ВАШ ЗАКАЗ",
                ["orderNumber"] = "Заказ",
                ["channelDineIn"] = "В зале",
                ["channelPickup"] = "С собой",
                ["channelDelivery"] = "Доставка",
                ["channelAggregator"] = "Через агрегатор",
                ["table"] = "Стол",
                ["trackCaption"] = "Следите за заказом по QR",
                ["orderTicketFooter"] = "Мы позовём вас по номеру",
                ["wifiTitle"] = "Wi-Fi",
                ["wifiNetwork"] = "Сеть",
                ["wifiPassword"] = "Пароль",
                ["wifiOpen"] = "без пароля",
                ["wifiQrCaption"] = "Наведите камеру телефона на код, чтобы подключиться",
                ["tipLine"] = "Чаевые",
                ["tipTotal"] = "Итого",
                ["signature"] = "Подпись",
            },
            ["ka"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["orderTicketTitle"] = "თქვენი შეკვეთა",
                ["orderNumber"] = "შეკვეთა",
                ["channelDineIn"] = "დარბაზში",
                ["channelPickup"] = "წასაღები",
                ["channelDelivery"] = "მიწოდება",
                ["channelAggregator"] = "აგრეგატორით",
                ["table"] = "მაგიდა",
                ["trackCaption"] = "თვალი ადევნეთ შეკვეთას QR-ით",
                ["orderTicketFooter"] = "ნომრით დაგიძახებთ",
                ["wifiTitle"] = "Wi-Fi",
                ["wifiNetwork"] = "ქსელი",
                ["wifiPassword"] = "პაროლი",
                ["wifiOpen"] = "პაროლის გარეშე",
                ["wifiQrCaption"] = "მისაერთებლად მიმართეთ ტელეფონის კამერა კოდს",
                ["tipLine"] = "ჩაი",
                ["tipTotal"] = "სულ",
                ["signature"] = "ხელმოწერა",
            },
        };

    /// <summary>
    /// Shift labels serve the day summary, waiter report, open bills and staff meal slips.
    /// OpenBillsPaper reads openBillsTitle, asOf, table, tab, openedAt, billsCount, billsTotal and
    /// noBills from here. Each language holds the same 43 keys. Placeholders are {time} in asOf,
    /// openedAt and printedAt; {n} in checks, pending, billsCount and staffMealTotal; and {h} in
    /// peak. A translation keeps the same brace name so that a caller filling by name, as
    /// OpenBillsPaper does with time and n, finds it in every language.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Shift =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["en"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["daySummaryTitle"] = "DAY SUMMARY",
                ["waiterReportTitle"] = "WAITER REPORT",
                ["openBillsTitle"] = "OPEN BILLS",
                ["staffMealTitle"] = "STAFF MEAL REPORT",
                ["asOf"] = "as of {time}",
                ["stale"] = "No connection: saved copy of the receipts",
                ["employee"] = "Employee",
                ["sales"] = "Sales",
                ["checks"] = "Receipts: {n}",
                ["avgCheck"] = "Average receipt",
                ["tips"] = "Tips",
                ["myTips"] = "My tips",
                ["refunds"] = "Refunds",
                ["net"] = "Net of refunds",
                ["prepayments"] = "Advances (not in sales)",
                ["byHour"] = "BY HOUR",
                ["peak"] = "Peak — {h}",
                ["byStaff"] = "BY STAFF",
                ["byStaffMine"] = "CREDITED TO ME",
                ["staffServices"] = "services",
                ["staffGoods"] = "goods sold",
                ["staffTill"] = "at the till",
                ["top"] = "TOP ITEMS",
                ["empty"] = "No receipts at this location yet today",
                ["emptyMine"] = "No receipts of yours yet today",
                ["pending"] = "Not yet sent from this register: {n}",
                ["hidden"] = "Amounts are hidden: blind shift close",
                ["notReport"] = "A quick summary, not an X/Z report",
                ["table"] = "Table",
                ["tab"] = "Tab",
                ["waiter"] = "Waiter",
                ["openedAt"] = "opened {time}",
                ["billsCount"] = "Bills: {n}",
                ["billsTotal"] = "TOTAL",
                ["noBills"] = "No open bills",
                ["staffMealGuest"] = "Hospitality",
                ["staffMealMeals"] = "MEALS",
                ["staffMealTotal"] = "Total: {n}",
                ["staffMealNone"] = "No staff meals today",
                ["staffMealNote"] = "At menu prices, closed without payment",
                ["approvedBy"] = "Approved by",
                ["signature"] = "Signature",
                ["printedAt"] = "Printed {time}",
            },
            ["ru"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["daySummaryTitle"] = "ИТОГИ ДНЯ",
                ["waiterReportTitle"] = "ОТЧЁТ ОФИЦИАНТА",
                ["openBillsTitle"] = "ОТКРЫТЫЕ СЧЕТА",
                ["staffMealTitle"] = "АКТ ПИТАНИЯ ПЕРСОНАЛА",
                ["asOf"] = "на {time}",
                ["stale"] = "Нет связи: сохранённая копия чеков",
                ["employee"] = "Сотрудник",
                ["sales"] = "Продажи",
                ["checks"] = "Чеков: {n}",
                ["avgCheck"] = "Средний чек",
                ["tips"] = "Чаевые",
                ["myTips"] = "Мои чаевые",
                ["refunds"] = "Возвраты",
                ["net"] = "За вычетом возвратов",
                ["prepayments"] = "Авансы (не в продажах)",
                ["byHour"] = "ПО ЧАСАМ",
                ["peak"] = "Пик — {h}",
                ["byStaff"] = "ПО СОТРУДНИКАМ",
                ["byStaffMine"] = "МНЕ ЗАСЧИТАНО",
                ["staffServices"] = "услуги",
                ["staffGoods"] = "продал",
                ["staffTill"] = "на кассе",
                ["top"] = "ТОП ПОЗИЦИЙ",
                ["empty"] = "Сегодня на точке чеков ещё нет",
                ["emptyMine"] = "У вас сегодня чеков ещё нет",
                ["pending"] = "Не отправлено с этой кассы: {n}",
                ["hidden"] = "Суммы скрыты: слепое закрытие смены",
                ["notReport"] = "Быстрая сводка, не X/Z-отчёт",
                ["table"] = "Стол",
                ["tab"] = "Счёт",
                ["waiter"] = "Официант",
                ["openedAt"] = "открыт {time}",
                ["billsCount"] = "Счетов: {n}",
                ["billsTotal"] = "ИТОГО",
                ["noBills"] = "Открытых счетов нет",
                ["staffMealGuest"] = "Представительские",
                ["staffMealMeals"] = "ЗАКАЗЫ",
                ["staffMealTotal"] = "Всего: {n}",
                ["staffMealNone"] = "Сегодня питания персонала не было",
                ["staffMealNote"] = "По ценам меню, закрыто без оплаты",
                ["approvedBy"] = "Утвердил",
                ["signature"] = "Подпись",
                ["printedAt"] = "Напечатано {time}",
            },
            ["ka"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["daySummaryTitle"] = "დღის შედეგები",
                ["waiterReportTitle"] = "მიმტანის ანგარიშგება",
                ["openBillsTitle"] = "ღია ანგარიშები",
                ["staffMealTitle"] = "პერსონალის კვების აქტი",
                ["asOf"] = "{time}-ის მდგომარეობით",
                ["stale"] = "კავშირი არ არის: ჩეკების შენახული ასლი",
                ["employee"] = "თანამშრომელი",
                ["sales"] = "გაყიდვები",
                ["checks"] = "ჩეკები: {n}",
                ["avgCheck"] = "საშუალო ჩეკი",
                ["tips"] = "ჩაის ფული",
                ["myTips"] = "ჩემი ჩაის ფული",
                ["refunds"] = "დაბრუნებები",
                ["net"] = "დაბრუნებების გარეშე",
                ["prepayments"] = "ავანსები (გაყიდვებში არ შედის)",
                ["byHour"] = "საათების მიხედვით",
                ["peak"] = "პიკი — {h}",
                ["byStaff"] = "თანამშრომლების მიხედვით",
                ["byStaffMine"] = "ჩემზე ჩაითვალა",
                ["staffServices"] = "მომსახურება",
                ["staffGoods"] = "გაყიდული ნივთები",
                ["staffTill"] = "სალაროში",
                ["top"] = "ტოპ პოზიციები",
                ["empty"] = "დღეს ამ ობიექტზე ჩეკები ჯერ არ არის",
                ["emptyMine"] = "დღეს თქვენ ჯერ ჩეკები არ გაქვთ",
                ["pending"] = "ამ სალაროდან ჯერ არ გაგზავნილა: {n}",
                ["hidden"] = "თანხები დამალულია: ცვლა ბრმად იხურება",
                ["notReport"] = "სწრაფი შეჯამება, არა X/Z ანგარიში",
                ["table"] = "მაგიდა",
                ["tab"] = "ანგარიში",
                ["waiter"] = "მიმტანი",
                ["openedAt"] = "გაიხსნა {time}",
                ["billsCount"] = "ანგარიშები: {n}",
                ["billsTotal"] = "სულ",
                ["noBills"] = "ღია ანგარიშები არ არის",
                ["staffMealGuest"] = "წარმომადგენლობითი",
                ["staffMealMeals"] = "შეკვეთები",
                ["staffMealTotal"] = "სულ: {n}",
                ["staffMealNone"] = "დღეს პერსონალის კვება არ ყოფილა",
                ["staffMealNote"] = "მენიუს ფასებით, დახურულია გადახდის გარეშე",
                ["approvedBy"] = "დაამტკიცა",
                ["signature"] = "ხელმოწერა",
                ["printedAt"] = "დაიბეჭდა {time}",
            },
        };

    /// <summary>
    /// Delivery and pickup slip labels cover the slip titles, the ready-by time, the address parts,
    /// contact and customer, the payment methods, change and the route caption. The items key
    /// carries an {n} placeholder. The en, ru and ka entries each hold the same 22 keys. This table
    /// has no table or signature key, so labels shared with other slips have to be read from their
    /// own table.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Delivery =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["en"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["slipDelivery"] = "DELIVERY",
                ["slipPickup"] = "PICKUP",
                ["readyBy"] = "By",
                ["address"] = "Address",
                ["entrance"] = "Entrance",
                ["floor"] = "Floor",
                ["apartment"] = "Apt",
                ["doorCode"] = "Door code",
                ["phone"] = "Phone",
                ["customer"] = "Customer",
                ["comment"] = "Note",
                ["items"] = "Items ({n})",
                ["deliveryFee"] = "Delivery",
                ["toPay"] = "TO PAY",
                ["paid"] = "PAID",
                ["payment"] = "Payment",
                ["payCash"] = "Cash",
                ["payCard"] = "Card on delivery",
                ["payOnline"] = "Online",
                ["changeFrom"] = "Change from",
                ["change"] = "Change",
                ["routeCaption"] = "Scan for the route",
            },
            ["ru"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["slipDelivery"] = "ДОСТАВКА",
                ["slipPickup"] = "САМОВЫВОЗ",
                ["readyBy"] = "К",
                ["address"] = "Адрес",
                ["entrance"] = "Подъезд",
                ["floor"] = "Этаж",
                ["apartment"] = "Кв.",
                ["doorCode"] = "Код",
                ["phone"] = "Телефон",
                ["customer"] = "Клиент",
                ["comment"] = "Комментарий",
                ["items"] = "Состав ({n})",
                ["deliveryFee"] = "Доставка",
                ["toPay"] = "К ОПЛАТЕ",
                ["paid"] = "ОПЛАЧЕНО",
                ["payment"] = "Оплата",
                ["payCash"] = "Наличные",
                ["payCard"] = "Картой при получении",
                ["payOnline"] = "Онлайн",
                ["changeFrom"] = "Сдача с",
                ["change"] = "Сдача",
                ["routeCaption"] = "Маршрут — по QR-коду",
            },
            ["ka"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["slipDelivery"] = "მიწოდება",
                ["slipPickup"] = "თვითგატანა",
                ["readyBy"] = "დრო",
                ["address"] = "მისამართი",
                ["entrance"] = "სადარბაზო",
                ["floor"] = "სართული",
                ["apartment"] = "ბინა",
                ["doorCode"] = "კოდი",
                ["phone"] = "ტელეფონი",
                ["customer"] = "კლიენტი",
                ["comment"] = "კომენტარი",
                ["items"] = "შემადგენლობა ({n})",
                ["deliveryFee"] = "მიწოდება",
                ["toPay"] = "გადასახდელი",
                ["paid"] = "გადახდილია",
                ["payment"] = "გადახდა",
                ["payCash"] = "ნაღდი ფული",
                ["payCard"] = "ბარათით მიწოდებისას",
                ["payOnline"] = "ონლაინ",
                ["changeFrom"] = "ხურდა თანხიდან",
                ["change"] = "ხურდა",
                ["routeCaption"] = "მარშრუტი — QR კოდით",
            },
        };

    /// <summary>
    /// Resolves a location language (<c>ka</c>, <c>ru-RU</c>, <c>en</c>) to its
    /// dictionary, falling back to English for anything unknown. A variant
    /// collapses to its base language, in either separator.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> dict, string lang)
    {
        // Null, empty or whitespace-only input becomes en. The ! only silences the nullable
        // warning, since the check has already ruled null out.
        var code = string.IsNullOrWhiteSpace(lang) ? "en" : lang!;
        // The exact lookup runs first on the code as given, so a table keyed by a full variant
        // would win over its base language. With ordinal keys, ru matches here but RU does not.
        if (dict.TryGetValue(code, out var exact)) return exact;

        // Both hyphen and underscore count as separators, and only the first one matters: ru-RU
        // and ru_RU both split at index 2.
        var division = code.IndexOfAny(['-', '_']);
        // Lowercasing lets RU or Ru reach the ru entry. A code with no separator is used whole, so
        // RU becomes ru. Leading spaces are not trimmed, so " ru" matches nothing and ends at en.
        var baseCode = (division < 0 ? code : code[..division]).ToLowerInvariant();
        // An unknown base, such as pt from pt-BR, returns the en table. The dict["en"] indexer
        // throws KeyNotFoundException for a table with no en entry; all three tables here have
        // one.
        return dict.TryGetValue(baseCode, out var fallback) ? fallback : dict["en"];
    }
}
