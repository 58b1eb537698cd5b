/*
 * Holds every piece of wording for the screen that corrects how a closed receipt was paid, with
 * one record instance per language. The property initializers are the English text; each other
 * language is an instance whose object initializer overrides them, and any property it leaves out
 * stays English. ForLocale reduces a locale tag to its language part and returns the shared
 * instance for it, falling back to English. The label and refusal lookups turn wire codes into
 * these properties. Fill puts runtime values into the few texts that carry a {name} placeholder.
 */
namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>Wording of the payment-method adjustment screen; pick one with <see cref="ForLocale"/>.</summary>
public sealed record PosPaymentAdjustTexts
{
    /// <summary>
    /// Built with no initializer, so it carries exactly the English defaults declared on the
    /// properties below. It must stay declared above ByLocale, because static field initializers
    /// run in text order. If it were moved below, the "en" entry would be stored as null, and
    /// ForLocale("en") would return that null while the fallback for other tags would still work.
    /// </summary>
    private static readonly PosPaymentAdjustTexts En = new();

    /// <summary>
    /// Keys are bare lowercase language codes compared ordinally. ForLocale lowercases the tag and
    /// strips the region before the lookup, so a key added here must be lowercase with no region,
    /// or it can never match. The values are built once and shared by every caller, which works
    /// because every property is init-only. "en" points at the same object as the fallback, so an
    /// explicit English tag and an unknown tag return the same reference.
    /// </summary>
    private static readonly Dictionary<string, PosPaymentAdjustTexts> ByLocale =
        new(StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ka"] = new PosPaymentAdjustTexts
            {
                Title = "გადახდის მეთოდის შეცვლა",
                Intro = "ჩეკი დახურული რჩება, პოზიციები არ იცვლება. სწორდება მხოლოდ ის, თუ როგორ იქნა მიღებული თანხა.",
                CommandHint = "აირჩიეთ ჩეკი ისტორიაში — ნაღდი ↔ ბარათი ↔ სხვა",
                Loading = "ჩეკი იტვირთება…",
                LoadError = "ამ ჩეკის შეკვეთა ვერ ჩაიტვირთა. შეამოწმეთ კავშირი და სცადეთ ხელახლა.",
                From = "იყო",
                To = "გახდება",
                Amount = "თანხა",
                LeftHint = "ჩეკში ამ მეთოდით: {amount}",
                Reason = "მიზეზი",
                ReasonPick = "აირჩიეთ მიზეზი",
                ReasonText = "მიზეზი თქვენი სიტყვებით",
                TerminalVoided = "ბარათით გადახდა ტერმინალზე გაუქმებულია",
                CardTaken = "ბარათით გადახდა ტერმინალზე გავიდა",
                PinNote = "საჭიროა უფროსის PIN.",
                Apply = "შეცვლა",
                Cancel = "გაუქმება",
                Close = "დახურვა",
                Done = "გადახდის მეთოდი შეიცვალა",
                NotApplied = "სერვერს ცვლილება ჯერ არ დაუდასტურებია. ნუ გაიმეორებთ — შეიძლება მოგვიანებით მივიდეს: ცოტა ხანში შეამოწმეთ ჩეკი ისტორიაში.",
                History = "უკვე შესწორებულია",
                MethodCard = "ბარათი",
                MethodCash = "ნაღდი",
                MethodOnline = "ონლაინ",
                MethodOther = "სხვა",
                MethodTransfer = "გადარიცხვა",
                ReasonCashierError = "მოლარემ არასწორი მეთოდი აირჩია",
                ReasonGuestChangedMind = "სტუმარმა გადახდის მეთოდი შეცვალა",
                ReasonOther = "სხვა",
                ReasonTerminalMismatch = "არ ემთხვევა ტერმინალს",
                RefusalAdjustAmount = "თანხა მეტია, ვიდრე ამ მეთოდით ჩეკში გადახდილია.",
                RefusalAdjustCashLegUnconfirmed = "საქართველოში ჯერ მხოლოდ უნაღდო მეთოდები იცვლება.",
                RefusalAdjustFfdUnconfirmed = "ФФД 1.05: მხოლოდ ხელით კორექციის ფორმა.",
                RefusalAdjustIntegratedCard = "ბარათი დაკავშირებულმა ტერმინალმა ჩამოჭრა: გააკეთეთ დაბრუნება ბარათზე და მიიღეთ ახალი გადახდა.",
                RefusalAdjustKktShiftClosed = "სალარო აპარატის ცვლა დახურულია: კორექციის ჩეკი მხოლოდ ღია ცვლაში იბეჭდება.",
                RefusalAdjustManualCardToCash = "«ბარათი → ნაღდი» — მხოლოდ თუ გადახდა ტერმინალზე გაუქმებულია და წერტილი ამას უშვებს.",
                RefusalAdjustMarked = "ჩეკში მარკირებული საქონელია: მხოლოდ ხელით კორექციის ფორმა.",
                RefusalAdjustNoCorrection = "ეს სალარო კორექციის ჩეკებს ჯერ თავად ვერ ბეჭდავს. გამოიყენეთ ხელით ფორმა; ჩეკი აქ არ შეიცვლება.",
                RefusalAdjustOffline = "კავშირი არ არის: შესწორებას სერვერი სჭირდება.",
                RefusalAdjustRefunded = "ამ ჩეკზე იყო დაბრუნება.",
                RefusalAdjustSameMethod = "ახალი მეთოდი ძველს ემთხვევა.",
                RefusalAdjustTenderLocked = "სასაჩუქრე ბარათი, ვალი, დეპოზიტი, ქულები, კომპანიის ანგარიში და განვადება არ იცვლება.",
                RefusalAdjustWindow = "ჩეკი დაშვებულ {days} დღეზე ძველია.",
                RefusalAuthDenied = "PIN არ იქნა მიღებული.",
                RefusalAuthPinRequired = "საჭიროა უფროსის PIN.",
                RefusalFeatureCountry = "ამ წერტილის ქვეყანაში ჯერ მიუწვდომელია.",
                RefusalFeatureOff = "გადახდის მეთოდის შეცვლა ამ წერტილისთვის გამორთულია.",
                RefusalReasonRequired = "აირჩიეთ მიზეზი. «სხვა»-სთვის აღწერეთ.",
                RuChecking = "ვამოწმებთ ფისკალურ აპარატს…",
                RuUnreachable = "ფისკალური აპარატი არ პასუხობს. დააკავშირეთ („აღჭურვილობა“) და ფანჯარა თავიდან გახსენით.",
                RuFfdUnknown = "აპარატის ფისკალური მონაცემების ფორმატის წაკითხვა ვერ მოხერხდა, ამიტომ კორექტირების ჩეკები ავტომატურად არ იბეჭდება. გამოიყენეთ „აღჭურვილობა → კორექტირების ჩეკი“.",
                RuPairNote = "აპარატი დაბეჭდავს ორ კორექტირების ჩეკს: „შემოსავლის დაბრუნება“ ძველი გზით და „შემოსავალი“ ახალი გზით. პოზიციები არ იცვლება.",
                RuSending = "ვინახავთ ცვლილებას…",
                RuEmpty = "ჩეკის ჩანაწერში პოზიციები არ არის: მხოლოდ ხელით კორექტირება.",
                RuMismatch = "ჩეკის პოზიციები არ ემთხვევა მის გადახდებს (ფასდაკლება, ავანსი, სასაჩუქრე ბარათი). გამოიყენეთ „აღჭურვილობა → კორექტირების ჩეკი“.",
                RuMethod = "ჩეკი ნაწილობრივ გადახდილია ავანსით, სასაჩუქრე ბარათით ან ნისიად: მხოლოდ ხელით კორექტირება.",
                RuFailed = "აპარატმა კორექტირების ჩეკი ვერ დაბეჭდა: {error}. არაფერი შეცვლილა — შეგიძლიათ გაიმეოროთ.",
                RuFirstDone = "დაიბეჭდა მხოლოდ პირველი კორექტირების ჩეკი (შემოსავლის დაბრუნება). დაასრულეთ ცვლილება: „ცვლილების დასრულება“ აქ ან „გაყიდვები ფისკალური ჩეკის გარეშე“-ში.",
                RuUnconfirmed = "ორივე კორექტირების ჩეკი დაიბეჭდა, სერვერს ცვლილება ჯერ არ დაუდასტურებია. ის ამ სალაროს ფისკალურ ვალებშია — გამეორება უსაფრთხოა.",
                RuDone = "გადახდის გზა შეიცვალა, კორექტირების ჩეკები დაიბეჭდა",
                RuResumeTitle = "ამ ჩეკის დაუსრულებელი ცვლილება",
                RuResumeHint = "გამეორება იმავე ოპერაციას აგზავნის: უკვე დაბეჭდილი ჩეკი მეორედ არ დაიბეჭდება.",
                RuResume = "ცვლილების დასრულება",
                RuDrop = "ცვლილების გაუქმება",
                RuDropped = "ცვლილება გაუქმდა: აპარატს არაფერი დაუბეჭდავს.",
                RuDocs = "კორექტირების ჩეკები",
                RuPrinting1 = "იბეჭდება კორექტირების ჩეკი 1 / 2 (შემოსავლის დაბრუნება)…",
                RuPrinting2 = "იბეჭდება კორექტირების ჩეკი 2 / 2 (შემოსავალი)…",
            },
            ["ru"] = new PosPaymentAdjustTexts
            {
                Title = "Сменить способ оплаты",
                Intro = "Чек остаётся закрытым, позиции не меняются. Исправляется только то, как взяли деньги.",
                CommandHint = "Выберите чек в истории — наличные ↔ карта ↔ другое",
                Loading = "Загружаем чек…",
                LoadError = "Не удалось загрузить заказ этого чека. Проверьте связь и попробуйте ещё раз.",
                From = "Было",
                To = "Стало",
                Amount = "Сумма",
                LeftHint = "В чеке этим способом: {amount}",
                Reason = "Причина",
                ReasonPick = "Выберите причину",
                ReasonText = "Причина своими словами",
                TerminalVoided = "Оплата картой отменена на терминале",
                CardTaken = "Оплата картой прошла на терминале",
                PinNote = "Нужен PIN старшего.",
                Apply = "Сменить",
                Cancel = "Отмена",
                Close = "Закрыть",
                Done = "Способ оплаты изменён",
                NotApplied = "Сервер ещё не подтвердил правку. Не повторяйте её — она может дойти позже: проверьте чек в истории чуть позже.",
                History = "Уже исправлено",
                MethodCard = "Карта",
                MethodCash = "Наличные",
                MethodOnline = "Онлайн",
                MethodOther = "Другое",
                MethodTransfer = "Перевод",
                ReasonCashierError = "Кассир выбрал не тот способ",
                ReasonGuestChangedMind = "Гость поменял способ оплаты",
                ReasonOther = "Другое",
                ReasonTerminalMismatch = "Не сходится с терминалом",
                RefusalAdjustAmount = "Сумма больше, чем оплачено этим способом в чеке.",
                RefusalAdjustCashLegUnconfirmed = "В Грузии пока меняются только безналичные способы.",
                RefusalAdjustFfdUnconfirmed = "ФФД 1.05: только ручная форма коррекции.",
                RefusalAdjustIntegratedCard = "Карта списана подключённым терминалом: сделайте возврат на карту и примите новую оплату.",
                RefusalAdjustKktShiftClosed = "Смена ККТ закрыта: чек коррекции пробивается только в открытой смене.",
                RefusalAdjustManualCardToCash = "«Карта → наличные» — только если оплата отменена на терминале и точка это разрешила.",
                RefusalAdjustMarked = "В чеке маркированный товар: только ручная форма коррекции.",
                RefusalAdjustNoCorrection = "Эта касса пока не пробивает чеки коррекции сама. Оформите через «Оборудование → Чек коррекции» (по шагам — справка «Перепутаны наличные и безналичные»); чек здесь не изменится.",
                RefusalAdjustOffline = "Нет связи: для правки нужен сервер.",
                RefusalAdjustRefunded = "По чеку был возврат.",
                RefusalAdjustSameMethod = "Новый способ совпадает с прежним.",
                RefusalAdjustTenderLocked = "Сертификат, долг, депозит, баллы, счёт компании и рассрочку менять нельзя.",
                RefusalAdjustWindow = "Чек старше разрешённых {days} дн.",
                RefusalAuthDenied = "PIN не принят.",
                RefusalAuthPinRequired = "Нужен PIN старшего.",
                RefusalFeatureCountry = "В стране этой точки пока недоступно.",
                RefusalFeatureOff = "Смена способа оплаты выключена для этой точки.",
                RefusalReasonRequired = "Выберите причину. Для «Другое» — опишите её.",
                RuChecking = "Проверяем кассу (ККТ)…",
                RuUnreachable = "Касса (ККТ) не отвечает. Подключите её («Оборудование») и откройте окно снова.",
                RuFfdUnknown = "Не удалось прочитать версию ФФД кассы, поэтому чеки коррекции сами не пробиваются. Оформите через «Оборудование → Чек коррекции».",
                RuPairNote = "Касса пробьёт два чека коррекции: «возврат прихода» с прежним способом и «приход» с новым. Позиции чека не меняются.",
                RuSending = "Сохраняем правку…",
                RuEmpty = "В записи чека нет позиций: только ручная форма коррекции.",
                RuMismatch = "Позиции чека не сходятся с его оплатами (скидки, авансы, сертификат). Оформите через «Оборудование → Чек коррекции».",
                RuMethod = "Чек частично оплачен авансом, сертификатом или в кредит: только ручная форма коррекции.",
                RuFailed = "Касса не пробила чек коррекции: {error}. Ничего не изменилось — можно повторить.",
                RuFirstDone = "Пробит только первый чек коррекции (возврат прихода). Доведите правку: «Довести правку» здесь или в «Продажах без фискального чека».",
                RuUnconfirmed = "Оба чека коррекции пробиты, сервер ещё не подтвердил правку. Она в фискальных долгах этой кассы — повтор безопасен.",
                RuDone = "Способ оплаты изменён, чеки коррекции пробиты",
                RuResumeTitle = "Незавершённая правка этого чека",
                RuResumeHint = "Повтор отправляет ту же операцию: уже пробитый чек второй раз не пробьётся.",
                RuResume = "Довести правку",
                RuDrop = "Снять правку",
                RuDropped = "Правка снята: касса ничего не пробила.",
                RuDocs = "Чеки коррекции",
                RuPrinting1 = "Пробиваем чек коррекции 1 из 2 (возврат прихода)…",
                RuPrinting2 = "Пробиваем чек коррекции 2 из 2 (приход)…",
            },
            ["zh"] = new PosPaymentAdjustTexts
            {
                Title = "更改支付方式",
                Intro = "小票保持关闭，商品不变。只更正收款方式。",
                CommandHint = "在历史中选择小票 — 现金 ↔ 银行卡 ↔ 其他",
                Loading = "正在加载小票…",
                LoadError = "无法加载该小票的订单。请检查网络后重试。",
                From = "原方式",
                To = "新方式",
                Amount = "金额",
                LeftHint = "小票中此方式支付：{amount}",
                Reason = "原因",
                ReasonPick = "选择原因",
                ReasonText = "用您的话说明原因",
                TerminalVoided = "刷卡支付已在终端上撤销",
                CardTaken = "刷卡支付已在终端上成功",
                PinNote = "需要主管 PIN。",
                Apply = "更改",
                Cancel = "取消",
                Close = "关闭",
                Done = "支付方式已更改",
                NotApplied = "服务器尚未确认此更改。请勿重复操作——更改可能稍后送达，请稍后在历史中检查小票。",
                History = "已更正",
                MethodCard = "银行卡",
                MethodCash = "现金",
                MethodOnline = "在线",
                MethodOther = "其他",
                MethodTransfer = "转账",
                ReasonCashierError = "收银员选错了方式",
                ReasonGuestChangedMind = "顾客更改了支付方式",
                ReasonOther = "其他",
                ReasonTerminalMismatch = "与刷卡终端不符",
                RefusalAdjustAmount = "金额超过小票中此方式的支付额。",
                RefusalAdjustCashLegUnconfirmed = "在格鲁吉亚目前只能更改非现金方式。",
                RefusalAdjustFfdUnconfirmed = "ФФД 1.05：仅限手动更正表单。",
                RefusalAdjustIntegratedCard = "该卡由已连接终端扣款：请退款到卡并重新收款。",
                RefusalAdjustKktShiftClosed = "收款机班次已关闭：更正小票只能在开启的班次中打印。",
                RefusalAdjustManualCardToCash = "“银行卡 → 现金”仅在终端上已撤销且门店允许时可用。",
                RefusalAdjustMarked = "小票中有标识商品：仅限手动更正表单。",
                RefusalAdjustNoCorrection = "此收银台暂不能自行打印更正小票。请通过“设备 → 更正小票”办理；此处小票不变。",
                RefusalAdjustOffline = "无网络：更正需要服务器。",
                RefusalAdjustRefunded = "此小票有过退款。",
                RefusalAdjustSameMethod = "新方式与原方式相同。",
                RefusalAdjustTenderLocked = "礼品卡、欠款、押金、积分、公司账户和分期不可更改。",
                RefusalAdjustWindow = "小票早于允许的 {days} 天。",
                RefusalAuthDenied = "PIN 未通过。",
                RefusalAuthPinRequired = "需要主管 PIN。",
                RefusalFeatureCountry = "此门店所在国家暂不可用。",
                RefusalFeatureOff = "此门店已关闭更改支付方式。",
                RefusalReasonRequired = "请选择原因。选择“其他”时请填写说明。",
                RuChecking = "正在检查税控收银机…",
                RuUnreachable = "税控收银机无响应。请连接它（“设备”）后重新打开窗口。",
                RuFfdUnknown = "无法读取收银机的税务数据格式版本，因此不会自动打印更正小票。请使用“设备 → 更正小票”。",
                RuPairNote = "收银机将打印两张更正小票：按原支付方式的“收入退回”和按新支付方式的“收入”。商品不变。",
                RuSending = "正在保存更改…",
                RuEmpty = "小票记录中没有商品：只能使用手动更正表单。",
                RuMismatch = "小票商品金额与支付金额不符（折扣、预付款、礼品卡）。请使用“设备 → 更正小票”。",
                RuMethod = "小票部分由预付款、礼品卡或赊账支付：只能使用手动更正表单。",
                RuFailed = "收银机未能打印更正小票：{error}。未做任何更改——可以重试。",
                RuFirstDone = "只打印了第一张更正小票（收入退回）。请完成更改：在此处或“无税务小票的销售”中点击“完成更改”。",
                RuUnconfirmed = "两张更正小票均已打印，服务器尚未确认更改。它保留在本收银台的税务欠账中——重试是安全的。",
                RuDone = "支付方式已更改，更正小票已打印",
                RuResumeTitle = "此小票未完成的更改",
                RuResumeHint = "重试发送的是同一操作：已打印的小票不会重复打印。",
                RuResume = "完成更改",
                RuDrop = "放弃更改",
                RuDropped = "更改已放弃：收银机未打印任何内容。",
                RuDocs = "更正小票",
                RuPrinting1 = "正在打印更正小票 1/2（收入退回）…",
                RuPrinting2 = "正在打印更正小票 2/2（收入）…",
            },
        };

        /// <summary>A tag the locale has no wording for comes back in English.</summary>
        public static PosPaymentAdjustTexts ForLocale(string locale)
    {
        // Reduces a tag to its first segment: null becomes empty, surrounding spaces are removed,
        // case is folded invariantly, and both '-' and '_' count as separators. For example, "
        // ru-RU " gives "ru", "ZH_Hans" gives "zh", and null or "" gives "", which matches no key.
        // Split returns at least one element, so index 0 exists even for an empty string.
        var c = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Maps the tags nb, iw and in to no, he and id before the lookup, so a dictionary entry
        // keyed by the second form also serves the first. Any other code passes through unchanged.
        c = c switch { "nb" => "no", "iw" => "he", "in" => "id", _ => c };
        // A tag without an entry, such as "pt-BR" reduced to "pt", gets the English instance
        // rather than null or an exception. Because no dictionary value is null, the result is
        // never null.
        return ByLocale.TryGetValue(c, out var t) ? t : En;
    }

    /// <summary>Plain <c>{name}</c> substitution in an ordinal pass.</summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>Label of a reason code; an unknown code is shown as it is.</summary>
    public string ReasonLabel(string code) => code switch
    {
        "cashier_error" => ReasonCashierError,
        "guest_changed_mind" => ReasonGuestChangedMind,
        "other" => ReasonOther,
        "terminal_mismatch" => ReasonTerminalMismatch,
        _ => code,
    };

    /// <summary>Label of a payment method; an unknown method is shown as it is.</summary>
    public string MethodLabel(string method) => method switch
    {
        "card" => MethodCard,
        "cash" => MethodCash,
        "online" => MethodOnline,
        "other" => MethodOther,
        "transfer" => MethodTransfer,
        _ => method,
    };

    /// <summary>Text of a refusal code, or <c>null</c> when the code is unknown.</summary>
    public string? RefusalText(string code) => code switch
    {
        "adjust.amount" => RefusalAdjustAmount,
        "adjust.cash_leg_unconfirmed" => RefusalAdjustCashLegUnconfirmed,
        "adjust.ffd_unconfirmed" => RefusalAdjustFfdUnconfirmed,
        "adjust.integrated_card" => RefusalAdjustIntegratedCard,
        "adjust.kkt_shift_closed" => RefusalAdjustKktShiftClosed,
        "adjust.manual_card_to_cash" => RefusalAdjustManualCardToCash,
        "adjust.marked" => RefusalAdjustMarked,
        "adjust.no_correction" => RefusalAdjustNoCorrection,
        "adjust.offline" => RefusalAdjustOffline,
        "adjust.refunded" => RefusalAdjustRefunded,
        "adjust.same_method" => RefusalAdjustSameMethod,
        "adjust.tender_locked" => RefusalAdjustTenderLocked,
        "adjust.window" => RefusalAdjustWindow,
        "auth.denied" => RefusalAuthDenied,
        "auth.pin_required" => RefusalAuthPinRequired,
        "feature.country" => RefusalFeatureCountry,
        "feature.off" => RefusalFeatureOff,
        "reason.required" => RefusalReasonRequired,
        _ => null,
    };

    /// <summary>
    /// English defaults start here. Each one is what a language instance shows when its initializer
    /// does not set that property, and En sets none of them. The properties are init-only, so texts
    /// are fixed at construction. A variant can be derived with a record with-expression without
    /// altering the shared instances.
    /// </summary>
    public string Title { get; init; } = "Change payment method";
    public string Intro { get; init; } =
        "The receipt stays closed and its items do not change. Only how the money was taken is corrected.";
    public string CommandHint { get; init; } = "Pick a receipt in the history — cash ↔ card ↔ other";
    public string Loading { get; init; } = "Loading the receipt…";
    public string LoadError { get; init; } =
        "Could not load the order of this receipt. Check the connection and try again.";
    public string From { get; init; } = "Was";
    public string To { get; init; } = "Becomes";
    public string Amount { get; init; } = "Amount";
    /// <summary>
    /// The {amount} token is replaced through Fill with the name "amount". Each translation above
    /// keeps the token spelled exactly this way. If a translation renamed or translated the token,
    /// the braces would show raw, because Fill returns the string unchanged when the token is not
    /// found.
    /// </summary>
    public string LeftHint { get; init; } = "Paid this way on the receipt: {amount}";
    public string Reason { get; init; } = "Reason";
    public string ReasonPick { get; init; } = "Choose a reason";
    public string ReasonText { get; init; } = "Reason in your words";
    /// <summary>
    /// TerminalVoided and CardTaken are the two opposite statements about the card payment on the
    /// terminal. RefusalAdjustManualCardToCash ties card-to-cash to the voided case, so all three
    /// need to stay consistent in every language.
    /// </summary>
    public string TerminalVoided { get; init; } = "The card payment has been cancelled on the terminal";
    public string CardTaken { get; init; } = "The card payment went through on the terminal";
    /// <summary>
    /// Same English wording as RefusalAuthPinRequired, but a separate property. The hint on the
    /// form and the refusal for "auth.pin_required" can therefore be worded apart in any language.
    /// </summary>
    public string PinNote { get; init; } = "A senior PIN is required.";
    public string Apply { get; init; } = "Change";
    public string Cancel { get; init; } = "Cancel";
    public string Close { get; init; } = "Close";
    public string Done { get; init; } = "Payment method changed";
    /// <summary>
    /// Its advice not to repeat is the opposite of RuUnconfirmed, which says a retry is harmless.
    /// Each wording belongs to its own outcome, so every translation must keep the advice the same
    /// way round.
    /// </summary>
    public string NotApplied { get; init; } =
        "The server has not confirmed the change yet. Do not repeat it: it may still arrive — check the receipt in the history later.";
    public string History { get; init; } = "Already changed";
    /// <summary>
    /// The five Method texts are reached through MethodLabel from the codes card, cash, online,
    /// other and transfer. A method code outside those five is shown raw, so adding a method means
    /// adding both a property and a switch arm there.
    /// </summary>
    public string MethodCard { get; init; } = "Card";
    public string MethodCash { get; init; } = "Cash";
    public string MethodOnline { get; init; } = "Online";
    public string MethodOther { get; init; } = "Other";
    public string MethodTransfer { get; init; } = "Bank transfer";
    /// <summary>
    /// Reached through ReasonLabel from cashier_error, guest_changed_mind, other and
    /// terminal_mismatch. ReasonOther and MethodOther share the English word but stay separate,
    /// because "other" means a reason in one switch and a payment method in the other.
    /// </summary>
    public string ReasonCashierError { get; init; } = "Cashier picked the wrong method";
    public string ReasonGuestChangedMind { get; init; } = "Guest changed the payment method";
    public string ReasonOther { get; init; } = "Other";
    public string ReasonTerminalMismatch { get; init; } = "Does not match the card terminal";
    /// <summary>
    /// Each Refusal text is returned by RefusalText for exactly one code; for example,
    /// "adjust.amount" gives this one. An unknown refusal code yields null instead of a fallback
    /// string, so the caller decides what to show for a code this table does not know.
    /// </summary>
    public string RefusalAdjustAmount { get; init; } =
        "The amount is more than was paid this way on the receipt.";
    public string RefusalAdjustCashLegUnconfirmed { get; init; } =
        "In Georgia only non-cash methods can be swapped for now.";
    public string RefusalAdjustFfdUnconfirmed { get; init; } =
        "Fiscal data format 1.05: only the manual correction form.";
    public string RefusalAdjustIntegratedCard { get; init; } =
        "The card was charged by a connected terminal: make a refund to the card and take a new payment.";
    public string RefusalAdjustKktShiftClosed { get; init; } =
        "The fiscal register shift is closed: a correction receipt can only be printed in an open shift.";
    public string RefusalAdjustManualCardToCash { get; init; } =
        "Card → cash is allowed only when the payment has been cancelled on the terminal and the location allows it.";
    public string RefusalAdjustMarked { get; init; } =
        "The receipt has marked goods: only the manual correction form.";
    public string RefusalAdjustNoCorrection { get; init; } =
        "This till cannot print the correction receipts itself yet. Use Equipment → Correction receipt (step by step in Help: “wrong payment type”); the receipt here will not change.";
    public string RefusalAdjustOffline { get; init; } = "No connection: the change needs the server.";
    public string RefusalAdjustRefunded { get; init; } = "There was a refund on this receipt.";
    public string RefusalAdjustSameMethod { get; init; } = "The new method is the same as the old one.";
    public string RefusalAdjustTenderLocked { get; init; } =
        "Gift card, debt, deposit, points, company account and instalments cannot be changed.";
    /// <summary>
    /// {days} is filled through Fill with the name "days". For example, Fill(RefusalAdjustWindow,
    /// "days", "3") gives "This receipt is older than the allowed 3 day(s)." The "(s)" form lets
    /// one English string cover both one and many, since no plural choice is made here.
    /// </summary>
    public string RefusalAdjustWindow { get; init; } = "This receipt is older than the allowed {days} day(s).";
    public string RefusalAuthDenied { get; init; } = "The PIN was not accepted.";
    public string RefusalAuthPinRequired { get; init; } = "A senior PIN is required.";
    public string RefusalFeatureCountry { get; init; } = "Not available in the country of this location yet.";
    public string RefusalFeatureOff { get; init; } = "Changing the payment method is turned off for this location.";
    public string RefusalReasonRequired { get; init; } =
        "Choose a reason. For “Other”, describe it.";
    /// <summary>
    /// The Ru texts form a second set, worded for the path on which the register itself prints
    /// correction receipts. No switch in this record looks them up, so the screen reads them by
    /// property name. Each language instance sets all of them.
    /// </summary>
    public string RuChecking { get; init; } = "Checking the fiscal register…";
    public string RuUnreachable { get; init; } =
        "The fiscal register does not respond. Connect it (Equipment) and open the window again.";
    public string RuFfdUnknown { get; init; } =
        "Could not read the fiscal data format of the register, so correction receipts are not printed automatically. Use Equipment → Correction receipt.";
    /// <summary>
    /// Describes the pair in the same order that RuPrinting1 and RuPrinting2 announce: first a
    /// return of income with the old method, then income with the new one. RuFirstDone and
    /// RuUnconfirmed name the states after one or both receipts. Keep the order and numbering in
    /// step across these texts in each language.
    /// </summary>
    public string RuPairNote { get; init; } =
        "The register will print two correction receipts: a “return of income” with the old method and an “income” with the new one. The items do not change.";
    public string RuSending { get; init; } = "Saving the change…";
    /// <summary>
    /// RuEmpty, RuMismatch and RuMethod each end by sending the user to the manual correction form,
    /// as RuFfdUnknown does. None of them carries a placeholder.
    /// </summary>
    public string RuEmpty { get; init; } = "The receipt record has no items: only the manual correction form.";
    public string RuMismatch { get; init; } =
        "The items of the receipt do not add up to its payments (discounts, advances, gift card). Use Equipment → Correction receipt.";
    public string RuMethod { get; init; } =
        "The receipt was partly paid by an advance, gift card or on credit: only the manual correction form.";
    /// <summary>
    /// {error} is filled through Fill with the name "error", and the value is inserted as given. If
    /// the inserted value itself contains {error}, it is not replaced again, because Replace scans
    /// only the original string.
    /// </summary>
    public string RuFailed { get; init; } =
        "The register did not print the correction receipt: {error}. Nothing has changed — you can try again.";
    public string RuFirstDone { get; init; } =
        "Only the first correction receipt (return of income) is printed. Finish the change: “Finish the change” here or in “Sales without a fiscal receipt”.";
    /// <summary>
    /// Its statement that a retry is harmless matches RuResumeHint, which says the retry resends
    /// the same operation and an already printed receipt is not printed twice.
    /// </summary>
    public string RuUnconfirmed { get; init; } =
        "Both correction receipts are printed; the server has not confirmed the change yet. It is kept in this till’s fiscal debts — retrying is safe.";
    public string RuDone { get; init; } = "Payment method changed, correction receipts printed";
    public string RuResumeTitle { get; init; } = "Unfinished change of this receipt";
    public string RuResumeHint { get; init; } =
        "Repeating sends the same operation: a receipt that was already printed will not be printed twice.";
    /// <summary>
    /// RuResume and RuDrop are the two choices worded under RuResumeTitle. RuDropped is the message
    /// for the drop choice and states that the register printed nothing.
    /// </summary>
    public string RuResume { get; init; } = "Finish the change";
    public string RuDrop { get; init; } = "Discard the change";
    public string RuDropped { get; init; } = "The change is discarded: the register printed nothing.";
    public string RuDocs { get; init; } = "Correction receipts";
    /// <summary>
    /// The "1 of 2" and "2 of 2" numbering is literal text rather than a placeholder, so these two
    /// strings have nothing for Fill to replace.
    /// </summary>
    public string RuPrinting1 { get; init; } = "Printing correction receipt 1 of 2 (return of income)…";
    public string RuPrinting2 { get; init; } = "Printing correction receipt 2 of 2 (income)…";
}
