/*
 * Supplies the captions, hints and messages for the point-of-sale commands in English, Georgian,
 * Russian and Chinese. Each property's initializer holds the English text, so a default instance
 * is the English set, and each locale entry overrides only the properties it assigns. ForLocale
 * reduces a locale tag to its lowercase language part, maps three alias codes, and looks up a
 * shared instance in ByLocale, falling back to English. Texts with braces such as {n} or {code}
 * are templates: the caller replaces each placeholder through Fill, which substitutes one name per
 * call, ordinally and at every occurrence.
 */
using System.Collections.Concurrent;

namespace Garvora.Pos.Service.FeatureCommands;

/// <summary>Подписи новых команд по локалям.</summary>
public sealed record PosFeatureCommandsTexts
{
    /// <summary>
    /// These initializers are also the English fallback: any property a locale entry leaves unset
    /// keeps its English value rather than becoming null.
    /// </summary>
    public string GiftCardBalance { get; init; } = "Gift card balance";
    public string LineDiscount { get; init; } = "Line discount";
    public string LineDiscountRemove { get; init; } = "Remove line discount";
    public string PickLine { get; init; } = "Select a line in the bill first";
    public string PromoCode { get; init; } = "Promo code";
    /// <summary>
    /// Template with the {code} placeholder, filled by Fill(text, "code", value). Replacement is
    /// ordinal and case-sensitive, so the name passed must match the braces exactly.
    /// </summary>
    public string PromoRemove { get; init; } = "Remove promo code {code}";
    public string EmptyTicket { get; init; } = "The bill is empty";
    public string PointsRedeem { get; init; } = "Redeem points";
    /// <summary>
    /// Template with {n}. For example, Fill(PointsRemove, "n", "150") yields "Points redeemed: 150
    /// — remove". A placeholder the caller never fills stays in the text verbatim.
    /// </summary>
    public string PointsRemove { get; init; } = "Points redeemed: {n} — remove";
    public string PointsNeedGuest { get; init; } = "Enter the guest’s phone in the loyalty block first";
    public string PointsNothing { get; init; } = "No points to redeem on this bill";
    public string ServiceFeeWaive { get; init; } = "Waive service fee";
    public string ServiceFeeRestore { get; init; } = "Restore service fee";
    public string ServiceFeeNone { get; init; } = "This bill has no service fee";
    public string TipsDeclare { get; init; } = "Declare tips";
    public string TipsCabinet { get; init; } = "Opens “My account” in a new tab";
    public string TipsHallDay { get; init; } = "Hall → Day: the row of a staff member who has left";
    public string FiscalOps { get; init; } = "Register & terminal";
    public string FiscalOpsHint { get; init; } = "Hardware window: fiscal register and card terminal";
    public string FiscalDebts { get; init; } = "Sales without receipt";
    /// <summary>
    /// The {n} here, in EgaisOpenBottlesCount, PointsBalance and PointsMax is filled with a string
    /// the caller has already formatted. This type does no number or date formatting.
    /// </summary>
    public string FiscalDebtsCount { get; init; } = "Without a receipt: {n}";
    public string FiscalDebtsNone { get; init; } = "All receipts are printed";
    public string EgaisOpenBottles { get; init; } = "Opened bottles";
    public string EgaisOpenBottlesCount { get; init; } = "Opened: {n}";
    public string Apply { get; init; } = "Apply";
    public string Cancel { get; init; } = "Cancel";
    public string Close { get; init; } = "Close";
    public string PromoPlaceholder { get; init; } = "Promo code";
    public string PromoInvalid { get; init; } = "The code did not apply";
    public string PromoUnavailable { get; init; } = "The code cannot be checked right now — no connection";
    public string PointsBalance { get; init; } = "Balance: {n}";
    public string PointsMax { get; init; } = "Up to {n} can be redeemed";
    public string PointsField { get; init; } = "Points to redeem";
    public string GcNumber { get; init; } = "Card number";
    public string GcCheck { get; init; } = "Check";
    /// <summary>
    /// This line and the next carry {last4} and {date}. Each needs its own Fill call, since Fill
    /// replaces only one placeholder name at a time.
    /// </summary>
    public string GcBalanceOf { get; init; } = "Balance of card ••{last4}";
    public string GcExpires { get; init; } = "Valid until {date}";
    public string GcReadOnly { get; init; } = "Nothing is charged — only the balance is shown.";
    public string GcFailed { get; init; } = "Could not check the card — try again";
    /// <summary>
    /// The zh entry does not assign this property, so Chinese lookups return this English text for
    /// it.
    /// </summary>
    public string PrecheckLang { get; init; } = "Bill in guest’s language";

    /// <summary>
    /// Never returns null: an unknown, empty or null locale resolves to the English instance.
    /// </summary>
    public static PosFeatureCommandsTexts ForLocale(string locale)
    {
        // Normalizes the tag step by step. Null becomes empty, surrounding spaces are trimmed,
        // case is lowered with the invariant culture, and only the part before the first '-' or
        // '_' is kept. For example, "ru-RU" gives "ru" and "ZH_cn" gives "zh". Null or "" give "",
        // which has no entry.
        var lang = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Rewrites three alternative language codes to their counterparts. With the entries shown,
        // "no", "he" and "id" have no texts, so these tags still end at the English set.
        lang = lang switch { "nb" => "no", "iw" => "he", "in" => "id", _ => lang };
        // Returns the cached instance rather than a copy, so every caller asking for the same
        // language shares one object. The properties have only init accessors, so that object
        // cannot be altered after construction.
        return ByLocale.TryGetValue(lang, out var t) ? t : En;
    }

    /// <summary>
    /// Must stay declared above ByLocale. Static field initializers run in textual order, and the
    /// "en" entry reads En, which would still be null if this line came later.
    /// </summary>
    private static readonly PosFeatureCommandsTexts En = new();
    /// <summary>
    /// Keys are lowercase language codes compared ordinally, matching the output of ForLocale's
    /// normalization. A key added with uppercase letters would never be found. The dictionary is
    /// built once in the static initializer and is only read afterward.
    /// </summary>
    private static readonly Dictionary<string, PosFeatureCommandsTexts> ByLocale =
        new(StringComparer.Ordinal) { ["en"] = En, ["ka"] = new PosFeatureCommandsTexts
        {
            GiftCardBalance = "სასაჩუქრე ბარათის ბალანსი",
            LineDiscount = "ფასდაკლება პოზიციაზე",
            LineDiscountRemove = "პოზიციიდან ფასდაკლების მოხსნა",
            PickLine = "ჯერ აირჩიეთ ხაზი ჩეკში",
            PromoCode = "პრომოკოდი",
            PromoRemove = "პრომოკოდის {code} მოხსნა",
            EmptyTicket = "ჩეკში პოზიციები არ არის",
            PointsRedeem = "ქულების ჩამოწერა",
            PointsRemove = "ჩამოწერილია ქულა: {n} — მოხსნა",
            PointsNeedGuest = "ჯერ მიუთითეთ სტუმრის ტელეფონი ლოიალობის ბლოკში",
            PointsNothing = "ამ ჩეკზე ჩამოსაწერი არაფერია",
            ServiceFeeWaive = "მომსახურების საფასურის მოხსნა",
            ServiceFeeRestore = "მომსახურების საფასურის დაბრუნება",
            ServiceFeeNone = "ამ ანგარიშში მომსახურების საფასური არ არის",
            TipsDeclare = "თიფის დეკლარირება",
            TipsCabinet = "„ჩემი კაბინეტი“ გაიხსნება ახალ ჩანართში",
            TipsHallDay = "დარბაზი → დღე: წასული თანამშრომლის ხაზი",
            FiscalOps = "სალარო და ტერმინალი",
            FiscalOpsHint = "აღჭურვილობის ფანჯარა: სალარო და ტერმინალი",
            FiscalDebts = "გაყიდვები ჩეკის გარეშე",
            FiscalDebtsCount = "ჩეკის გარეშე: {n}",
            FiscalDebtsNone = "ყველა ჩეკი დაბეჭდილია",
            EgaisOpenBottles = "გახსნილი ბოთლები",
            EgaisOpenBottlesCount = "გახსნილია: {n}",
            Apply = "გამოყენება", Cancel = "გაუქმება", Close = "დახურვა",
            PromoPlaceholder = "პრომოკოდი", PromoInvalid = "კოდი არ გამოყენებულა",
            PromoUnavailable = "კოდის შემოწმება ახლა შეუძლებელია — კავშირი არ არის",
            PointsBalance = "ბალანსი: {n}", PointsMax = "შეიძლება ჩამოიწეროს {n}-მდე",
            PointsField = "რამდენი ქულა ჩამოიწეროს",
            GcNumber = "ბარათის ნომერი", GcCheck = "შემოწმება",
            GcBalanceOf = "ნაშთი ბარათზე ••{last4}", GcExpires = "მოქმედებს {date}-მდე",
            GcReadOnly = "არაფერი ჩამოიწერება — მხოლოდ ნაშთი ჩანს.",
            GcFailed = "ბარათის შემოწმება ვერ მოხერხდა — სცადეთ ხელახლა",
            PrecheckLang = "ანგარიში სტუმრის ენაზე",
        },
        ["ru"] = new PosFeatureCommandsTexts
        {
            GiftCardBalance = "Баланс сертификата",
            LineDiscount = "Скидка на позицию",
            LineDiscountRemove = "Убрать скидку с позиции",
            PickLine = "Сначала выберите строку в чеке",
            PromoCode = "Промокод",
            PromoRemove = "Убрать промокод {code}",
            EmptyTicket = "В чеке нет позиций",
            PointsRedeem = "Списать баллы",
            PointsRemove = "Списано баллов: {n} — убрать",
            PointsNeedGuest = "Сначала укажите телефон гостя в блоке лояльности",
            PointsNothing = "На этом чеке списать нечего",
            ServiceFeeWaive = "Снять сервисный сбор",
            ServiceFeeRestore = "Вернуть сервисный сбор",
            ServiceFeeNone = "В этом счёте нет сервисного сбора",
            TipsDeclare = "Задекларировать чаевые",
            TipsCabinet = "Откроется «Мой кабинет» в новой вкладке",
            TipsHallDay = "Зал → День: строка ушедшего сотрудника",
            FiscalOps = "Касса и терминал",
            FiscalOpsHint = "Окно оборудования: касса и терминал",
            FiscalDebts = "Продажи без чека",
            FiscalDebtsCount = "Без чека: {n}",
            FiscalDebtsNone = "Все чеки пробиты",
            EgaisOpenBottles = "Вскрытые бутылки",
            EgaisOpenBottlesCount = "Вскрыто: {n}",
            Apply = "Применить", Cancel = "Отмена", Close = "Закрыть",
            PromoPlaceholder = "Промокод", PromoInvalid = "Код не применился",
            PromoUnavailable = "Код сейчас не проверить — нет связи",
            PointsBalance = "Баланс: {n}", PointsMax = "Можно списать до {n}",
            PointsField = "Сколько баллов списать",
            GcNumber = "Номер карты", GcCheck = "Проверить",
            GcBalanceOf = "Остаток на карте ••{last4}", GcExpires = "Действует до {date}",
            GcReadOnly = "Ничего не списывается — только остаток.",
            GcFailed = "Карту не удалось проверить — попробуйте ещё раз",
            PrecheckLang = "Счёт на языке гостя",
        },
        ["zh"] = new PosFeatureCommandsTexts
        {
            GiftCardBalance = "礼品卡余额", LineDiscount = "单品折扣", LineDiscountRemove = "取消单品折扣",
            PickLine = "请先在账单中选择一行", PromoCode = "优惠码",
            PromoRemove = "取消优惠码 {code}", EmptyTicket = "账单中没有商品",
            PointsRedeem = "积分抵扣", PointsRemove = "已抵扣积分：{n} — 取消",
            PointsNeedGuest = "请先在会员栏中填写顾客电话", PointsNothing = "本单没有可抵扣的积分",
            ServiceFeeWaive = "免除服务费", ServiceFeeRestore = "恢复服务费",
            ServiceFeeNone = "本单没有服务费", TipsDeclare = "申报小费",
            TipsCabinet = "将在新标签页打开“我的账户”", TipsHallDay = "大厅 → 今日：已下班员工的那一行",
            FiscalOps = "收银机与终端", FiscalOpsHint = "设备窗口：税控收银机与刷卡终端",
            FiscalDebts = "未出税票的销售", FiscalDebtsCount = "未出税票：{n}",
            FiscalDebtsNone = "所有税票均已打印", EgaisOpenBottles = "已开瓶",
            EgaisOpenBottlesCount = "已开：{n}", Apply = "应用", Cancel = "取消", Close = "关闭",
            PromoPlaceholder = "优惠码", PromoInvalid = "优惠码未生效",
            PromoUnavailable = "暂时无法校验优惠码 — 无网络", PointsBalance = "余额：{n}",
            PointsMax = "最多可抵扣 {n}", PointsField = "抵扣积分数", GcNumber = "卡号",
            GcCheck = "查询", GcBalanceOf = "卡 ••{last4} 的余额", GcExpires = "有效期至 {date}",
            GcReadOnly = "不会扣款 — 仅显示余额。",
            GcFailed = "无法查询该卡 — 请重试",
        }, };

    /// <summary>Минимальная замена плейсхолдера без интерполяции.</summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
