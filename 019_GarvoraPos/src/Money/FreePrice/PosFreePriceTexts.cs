namespace Garvora.Pos.Money.FreePrice;

/// <summary>
/// Localized strings of the free-price layer. Nothing is hardcoded: the components (free item, repricing) take
/// their labels and toasts from this record, while the code in their assemblies only holds stable reason codes
/// and the server refusal shape. English is the baseline, known up front.
/// </summary>
/// <remarks>A non-curated locale falls back to English — no words are invented on the user's behalf.</remarks>
public sealed record PosFreePriceTexts
{
    /// <summary>
    /// This field must stay above ByLocale. Static initializers run in textual order, so if
    /// ByLocale came first, its "en" entry would capture a null En. The English record is just a
    /// bare instance because every property's initializer is the English text.
    /// </summary>
    private static readonly PosFreePriceTexts En = new();

    /// <summary>
    /// Keys are compared ordinally and must be the lowercase primary subtag that ForLocale
    /// produces. A key such as "pt-br" or "EN" can never be hit. Any property a locale omits keeps
    /// its English initializer, so a partial translation mixes languages string by string rather
    /// than failing. Placeholders like {price}, {pct}, {amount} and {max} must stay verbatim in
    /// every translation, because Fill matches the exact braced token ordinally; a translated or
    /// respaced token is left in the text unfilled. The records are shared by every caller and
    /// their properties are init-only, so a caller can only derive a changed copy with a
    /// with-expression.
    /// </summary>
    private static readonly Dictionary<string, PosFreePriceTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ka"] = new PosFreePriceTexts
        {
            OpenAmount = "პოზიცია თანხაზე",
            OpenAmountHint = "ნებისმიერი თანხის ხაზი კატალოგის ბარათის გარეშე",
            PriceOverride = "საკუთარი ფასი",
            PriceOverrideHint = "არჩეული ხაზის ფასის შეცვლა",
            PickLine = "ჯერ აირჩიეთ ჩეკის ხაზი",
            DefaultName = "თავისუფალი პოზიცია",
            Amount = "თანხა",
            Name = "დასახელება",
            Qty = "რაოდენობა",
            NewPrice = "ახალი ფასი",
            BasePrice = "ფასი მენიუში: {price}",
            Down = "{pct}%-ით იაფი",
            Up = "{pct}%-ით ძვირი",
            Reason = "მიზეზი",
            ReasonPick = "აირჩიეთ მიზეზი",
            ReasonText = "კომენტარი",
            ResetPrice = "მენიუს ფასის დაბრუნება",
            Add = "დამატება",
            Apply = "გამოყენება",
            Cancel = "გაუქმება",
            Close = "დახურვა",
            PinNote = "საჭირო იქნება უფროსის PIN.",
            AddedToast = "დაემატა: {amount}",
            ChangedToast = "ფასი შეიცვალა",
            ReasonCustomOrder = "ინდივიდუალური შეკვეთა",
            ReasonDamaged = "ფასდაკლება: წუნი, ვადა",
            ReasonManagerDecision = "ხელმძღვანელის გადაწყვეტილება",
            ReasonNoCard = "პოზიცია კატალოგში არ არის",
            ReasonOther = "სხვა",
            ReasonPriceMatch = "კონკურენტის ფასი / შეთანხმება",
            ReasonServiceExtra = "დამატებითი სამუშაო ან მომსახურება",
            RefusalAmountInvalid = "შეიყვანეთ ნულზე მეტი თანხა (მძიმის შემდეგ 2 ნიშნამდე)",
            RefusalAmountLimit = "ობიექტის ლიმიტზე მეტია ({max})",
            RefusalAuthDenied = "ამ PIN-ს არ შეუძლია ოპერაციის დადასტურება",
            RefusalFeatureOff = "გამორთულია ობიექტის პარამეტრებში",
            RefusalLineCombo = "კომბოს ხაზი — ფასი არ იცვლება",
            RefusalLineDiscounted = "ჯერ მოხსენით პოზიციის ფასდაკლება",
            RefusalLineMarked = "მარკირებული საქონელი — ფასი არ იცვლება",
            RefusalLineOpen = "თანხის ხაზი — შეცვალეთ თავად თანხა",
            RefusalLinePaid = "ჩეკი იხდება ან უკვე გადახდილია",
            RefusalLineWeighted = "წონითი საქონელი — კგ-ის ფასი კატალოგიდანაა",
            RefusalReasonRequired = "აირჩიეთ მიზეზი («სხვა»-სთვის დაწერეთ კომენტარი)",
            SubjectCommodity = "საქონელი",
            SubjectService = "მომსახურება",
            SubjectWork = "სამუშაო"
        },
        ["ru"] = new PosFreePriceTexts
        {
            OpenAmount = "Позиция на сумму",
            OpenAmountHint = "Строка на любую сумму без карточки каталога",
            PriceOverride = "Своя цена",
            PriceOverrideHint = "Изменить цену выбранной строки",
            PickLine = "Сначала выберите строку чека",
            DefaultName = "Свободная позиция",
            Amount = "Сумма",
            Name = "Название",
            Qty = "Количество",
            NewPrice = "Новая цена",
            BasePrice = "Цена в меню: {price}",
            Down = "Дешевле на {pct}%",
            Up = "Дороже на {pct}%",
            Reason = "Причина",
            ReasonPick = "Выберите причину",
            ReasonText = "Комментарий",
            ResetPrice = "Вернуть цену меню",
            Add = "Добавить",
            Apply = "Применить",
            Cancel = "Отмена",
            Close = "Закрыть",
            PinNote = "Понадобится PIN старшего.",
            AddedToast = "Добавлено: {amount}",
            ChangedToast = "Цена изменена",
            ReasonCustomOrder = "Индивидуальный заказ",
            ReasonDamaged = "Уценка: брак, срок",
            ReasonManagerDecision = "Решение руководителя",
            ReasonNoCard = "Позиции нет в каталоге",
            ReasonOther = "Другое",
            ReasonPriceMatch = "Цена конкурента / договорённость",
            ReasonServiceExtra = "Доп. работа или услуга",
            RefusalAmountInvalid = "Введите сумму больше нуля (до 2 знаков после запятой)",
            RefusalAmountLimit = "Больше предела точки ({max})",
            RefusalAuthDenied = "Этот PIN не может подтвердить операцию",
            RefusalFeatureOff = "Выключено в настройках точки",
            RefusalLineCombo = "Строка комбо — цену не меняем",
            RefusalLineDiscounted = "Сначала снимите скидку на позицию",
            RefusalLineMarked = "Маркированный товар — цену не меняем",
            RefusalLineOpen = "Строка на сумму — измените саму сумму",
            RefusalLinePaid = "Чек оплачивается или уже оплачен",
            RefusalLineWeighted = "Весовой товар — цена за кг из каталога",
            RefusalReasonRequired = "Выберите причину (для «Другое» — напишите комментарий)",
            SubjectCommodity = "Товар",
            SubjectService = "Услуга",
            SubjectWork = "Работа"
        },
        ["zh"] = new PosFreePriceTexts
        {
            OpenAmount = "自由金额项目",
            OpenAmountHint = "不使用目录卡片，按任意金额添加一行",
            PriceOverride = "自定价格",
            PriceOverrideHint = "修改所选行的价格",
            PickLine = "请先选择小票中的一行",
            DefaultName = "自由项目",
            Amount = "金额",
            Name = "名称",
            Qty = "数量",
            NewPrice = "新价格",
            BasePrice = "菜单价格：{price}",
            Down = "便宜 {pct}%",
            Up = "贵 {pct}%",
            Reason = "原因",
            ReasonPick = "选择原因",
            ReasonText = "备注",
            ResetPrice = "恢复菜单价格",
            Add = "添加",
            Apply = "应用",
            Cancel = "取消",
            Close = "关闭",
            PinNote = "需要上级员工的 PIN。",
            AddedToast = "已添加：{amount}",
            ChangedToast = "价格已修改",
            ReasonCustomOrder = "定制订单",
            ReasonDamaged = "降价：瑕疵、临期",
            ReasonManagerDecision = "主管决定",
            ReasonNoCard = "目录中没有该项目",
            ReasonOther = "其他",
            ReasonPriceMatch = "竞品价格 / 协议价",
            ReasonServiceExtra = "额外工作或服务",
            RefusalAmountInvalid = "请输入大于零的金额（最多两位小数）",
            RefusalAmountLimit = "超过门店上限（{max}）",
            RefusalAuthDenied = "此 PIN 无权批准该操作",
            RefusalFeatureOff = "本门店已关闭此功能",
            RefusalLineCombo = "套餐行 — 不能改价",
            RefusalLineDiscounted = "请先取消该行折扣",
            RefusalLineMarked = "带标识码商品 — 不能改价",
            RefusalLineOpen = "自由金额行 — 请直接修改金额",
            RefusalLinePaid = "小票正在付款或已付款",
            RefusalLineWeighted = "称重商品 — 每公斤价格来自目录",
            RefusalReasonRequired = "请选择原因（选择“其他”时请填写备注）",
            SubjectCommodity = "商品",
            SubjectService = "服务",
            SubjectWork = "工作"
        }
    };

    /// <summary>Button caption for the free item.</summary>
    public string OpenAmount { get; init; } = "Amount item";

    /// <summary>A hint under the item screen's title.</summary>
    public string OpenAmountHint { get; init; } = "A line for any amount, without a catalog item";

    /// <summary>Button caption for changing a price.</summary>
    public string PriceOverride { get; init; } = "Own price";

    /// <summary>A hint under the repricing screen's title.</summary>
    public string PriceOverrideHint { get; init; } = "Change the price of the selected line";

    /// <summary>Hint when the repricing screen has no line to act on.</summary>
    public string PickLine { get; init; } = "Select a line in the ticket first";

    /// <summary>The default free item name (`Open item` / `Свободная позиция` / `自由项目`).</summary>
    public string DefaultName { get; init; } = "Open item";

    /// <summary>Amount field label.</summary>
    public string Amount { get; init; } = "Amount";

    /// <summary>Name field label.</summary>
    public string Name { get; init; } = "Name";

    /// <summary>Quantity field label.</summary>
    public string Qty { get; init; } = "Quantity";

    /// <summary>New-price field label.</summary>
    public string NewPrice { get; init; } = "New price";

    /// <summary>Template for the price shown under the new-price field; `{price}`.</summary>
    public string BasePrice { get; init; } = "Menu price: {price}";

    /// <summary>Hint template under the new-price field for a discount; `{pct}`.</summary>
    public string Down { get; init; } = "{pct}% cheaper";

    /// <summary>Hint template under the new-price field for a markup; `{pct}`.</summary>
    public string Up { get; init; } = "{pct}% more expensive";

    /// <summary>Reason picker label.</summary>
    public string Reason { get; init; } = "Reason";

    /// <summary>Reason picker placeholder.</summary>
    public string ReasonPick { get; init; } = "Choose a reason";

    /// <summary>Comment field label (required for a free-text reason).</summary>
    public string ReasonText { get; init; } = "Comment";

    /// <summary>Checkbox for returning the menu price instead of typing one.</summary>
    public string ResetPrice { get; init; } = "Back to menu price";

    /// <summary>Confirm button on the item screen.</summary>
    public string Add { get; init; } = "Add";

    /// <summary>Confirm button on the repricing screen.</summary>
    public string Apply { get; init; } = "Apply";

    /// <summary>Cancel button.</summary>
    public string Cancel { get; init; } = "Cancel";

    /// <summary>Close button for the standalone modal shells.</summary>
    public string Close { get; init; } = "Close";

    /// <summary>A line under the screen: a senior staff member's PIN is requested on confirmation.</summary>
    public string PinNote { get; init; } = "A senior staff PIN will be requested.";

    /// <summary>Added toast template; `{amount}`.</summary>
    public string AddedToast { get; init; } = "Added: {amount}";

    /// <summary>Price-changed toast.</summary>
    public string ChangedToast { get; init; } = "Price changed";

    /// <summary>Reason bullet: custom order.</summary>
    public string ReasonCustomOrder { get; init; } = "Custom order";

    /// <summary>Reason bullet: damaged goods, expiry.</summary>
    public string ReasonDamaged { get; init; } = "Markdown: defect or expiry";

    /// <summary>Reason bullet: manager decision.</summary>
    public string ReasonManagerDecision { get; init; } = "Manager decision";

    /// <summary>Reason bullet: item missing from the catalog.</summary>
    public string ReasonNoCard { get; init; } = "Item is not in the catalog";

    /// <summary>Reason bullet: other.</summary>
    public string ReasonOther { get; init; } = "Other";

    /// <summary>Reason bullet: competitor price / price match.</summary>
    public string ReasonPriceMatch { get; init; } = "Price match / agreement";

    /// <summary>Reason bullet: extra work or service.</summary>
    public string ReasonServiceExtra { get; init; } = "Extra work or service";

    /// <summary><c>amount.invalid</c> text.</summary>
    public string RefusalAmountInvalid { get; init; } = "Enter an amount greater than zero (up to 2 decimals)";

    /// <summary><c>amount.limit</c> text; `{max}`.</summary>
    public string RefusalAmountLimit { get; init; } = "Over the location limit ({max})";

    /// <summary><c>auth.denied</c> text.</summary>
    public string RefusalAuthDenied { get; init; } = "This PIN cannot approve the operation";

    /// <summary><c>feature.off</c> text.</summary>
    public string RefusalFeatureOff { get; init; } = "Turned off for this location";

    /// <summary><c>line.combo</c> text.</summary>
    public string RefusalLineCombo { get; init; } = "Combo line — the price cannot be changed";

    /// <summary><c>line.discounted</c> text.</summary>
    public string RefusalLineDiscounted { get; init; } = "Remove the line discount first";

    /// <summary><c>line.marked</c> text.</summary>
    public string RefusalLineMarked { get; init; } = "Marked item — the price cannot be changed";

    /// <summary><c>line.open</c> text.</summary>
    public string RefusalLineOpen { get; init; } = "An open-amount line: change its amount instead";

    /// <summary><c>line.paid</c> text.</summary>
    public string RefusalLinePaid { get; init; } = "The ticket is being paid or already paid";

    /// <summary><c>line.weighted</c> text.</summary>
    public string RefusalLineWeighted { get; init; } = "Weighted item — the price per kg comes from the catalog";

    /// <summary><c>reason.required</c> text.</summary>
    public string RefusalReasonRequired { get; init; } = "Choose a reason (for “Other”, add a comment)";

    /// <summary>`commodity`.</summary>
    public string SubjectCommodity { get; init; } = "Goods";

    /// <summary>`service`.</summary>
    public string SubjectService { get; init; } = "Service";

    /// <summary>`work`.</summary>
    public string SubjectWork { get; init; } = "Work";

    /// <summary>Human label for a stable reason code; an unknown code comes back as itself.</summary>
    /// <param name="code">A reason code.</param>
    /// <returns>The localized label.</returns>
    public string ReasonLabel(string code) => code switch
    {
        "custom_order" => ReasonCustomOrder,
        "damaged" => ReasonDamaged,
        "manager_decision" => ReasonManagerDecision,
        "no_card" => ReasonNoCard,
        "other" => ReasonOther,
        "price_match" => ReasonPriceMatch,
        "service_extra" => ReasonServiceExtra,
        _ => code
    };

    /// <summary>Localized text for a server refusal code; <see langword="null"/> for one this build does not recognize.</summary>
    /// <param name="code">A refusal code.</param>
    /// <returns>The text, or <see langword="null"/> when the build is older than the server.</returns>
    public string? RefusalText(string code) => code switch
    {
        "amount.invalid" => RefusalAmountInvalid,
        "amount.limit" => RefusalAmountLimit,
        "auth.denied" => RefusalAuthDenied,
        "feature.off" => RefusalFeatureOff,
        "line.combo" => RefusalLineCombo,
        "line.discounted" => RefusalLineDiscounted,
        "line.marked" => RefusalLineMarked,
        "line.open" => RefusalLineOpen,
        "line.paid" => RefusalLinePaid,
        "line.weighted" => RefusalLineWeighted,
        "reason.required" => RefusalReasonRequired,
        _ => null
    };

    /// <summary>Human label for a free-line subject code; an unknown code comes back as itself.</summary>
    /// <param name="subject">A subject code.</param>
    /// <returns>The localized label.</returns>
    public string SubjectLabel(string subject) => subject switch
    {
        "commodity" => SubjectCommodity,
        "service" => SubjectService,
        "work" => SubjectWork,
        _ => subject
    };

    /// <summary>Returns the texts for a locale; anything not curated here is English.</summary>
    /// <param name="locale">A locale code.</param>
    /// <returns>The matching record.</returns>
    public static PosFreePriceTexts ForLocale(string locale)
    {
        // A null locale becomes empty. Lowercasing is culture-invariant, so the result does not
        // depend on the device culture. Only the primary subtag before the first '-' or '_' is
        // kept, so " ZH-Hant_TW " yields "zh" and "ka_GE" yields "ka". Script and region are
        // dropped, so zh-Hans and zh-Hant share one record. Split on an empty string returns a
        // single empty element, so [0] always exists and the empty key simply misses the table.
        var lang = (locale ?? "").Trim().ToLowerInvariant().Split(['-', '_'])[0];
        // Alternate or legacy primary codes are folded onto the form used as a table key: "nb"
        // becomes "no", "iw" becomes "he" and "in" becomes "id". None of "no", "he" or "id" has a
        // record here, so these inputs still resolve to English. A record added for one of these
        // languages must be keyed by the right-hand code, or "iw-IL" and "in-ID" will keep missing
        // it.
        var primary = lang switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => lang
        };
        // Any code without a record, including the empty one, gets the English record, so this
        // never returns null and callers need no null check.
        return ByLocale.GetValueOrDefault(primary, En);
    }

    /// <summary>Fills a `{token}` in a template.</summary>
    /// <param name="s">The template.</param>
    /// <param name="name">A token name without braces.</param>
    /// <param name="value">A value.</param>
    /// <returns>The filled text.</returns>
    public static string Fill(string s, string name, string value) => s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
