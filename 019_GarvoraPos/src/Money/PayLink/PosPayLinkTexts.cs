using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money.PayLink;

/*
 * Send the open tab as a pay link for online payment: the bill is saved and
 * the guest gets a link or a QR code to pay it online. The order stays open on
 * the till, so the bill cannot be changed while the link is out.
 *
 * Platform-agnostic texts and wire codes; the screens render them and branch
 * on type only. Fill emulates C# string interpolation's `{name}` placeholders.
 */

public sealed record PosPayLinkTexts
{
    /// <summary>
    /// Must stay above ByLocale. Static field initializers run in textual order, so if this moved
    /// below, the "en" entry would be stored as null.
    /// </summary>
    private static readonly PosPayLinkTexts En = new();

    /// <summary>
    /// Each locale is built with an object initializer, so any property it leaves out keeps the
    /// English default. "ru" therefore shows English for EmailPlaceholder, ChannelEmail and
    /// ChannelSms, and "ka" shows the English phone and e-mail placeholders. Keys are lowercase
    /// because ForLocale lowercases before this ordinal lookup.
    /// </summary>
    private static readonly Dictionary<string, PosPayLinkTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ka"] = new()
        {
            Title = "გადასახდელად გაგზავნა",
            CommandHint =
                "სტუმარს ამ ანგარიშის გადახდის ბმული გაუგზავნეთ ელფოსტით ან SMS-ით",
            Intro =
                "ანგარიში შეინახება, სტუმარი კი მიიღებს ბმულს და ონლაინ გადაიხდის. ანგარიში სალაროში ელოდება გადახდას.",
            Channel = "გაგზავნის წესი",
            Email = "სტუმრის ელფოსტა",
            Phone = "სტუმრის ტელეფონი",
            AmountLine = "გადასახდელი: {amount}",
            Send = "ბმულის გაგზავნა",
            Sending = "იგზავნება…",
            SentEmail = "ბმული გაიგზავნა ელფოსტით.",
            SentSms = "ბმული გაიგზავნა SMS-ით.",
            Issued = "ბმული მზადაა — დააკოპირეთ ან სტუმარს QR-კოდი დაასკანერებინეთ.",
            Copy = "ბმულის კოპირება",
            Copied = "დაკოპირდა",
            QrHint = "სტუმარს შეუძლია კოდის დასკანერება ტელეფონის კამერით.",
            Waiting = "ელოდება ბმულით გადახდას {time}-მდე",
            WaitingPaid = "გადახდილია ბმულით",
            WaitingExpired =
                "გადახდის ბმულს ვადა გაუვიდა — გაგზავნეთ ახალი ან მიიღეთ გადახდა სალაროში",
            WaitingCancelled = "გადახდის ბმული გაუქმდა",
            Open = "ბმული",
            Check = "გადახდის შემოწმება",
            CancelLink = "ბმულის გაუქმება",
            CancelConfirm = "გავაუქმოთ ბმული? სტუმარი მისით ვეღარ გადაიხდის.",
            Cancelled = "ბმული გაუქმდა",
            Frozen =
                "ანგარიში ელოდება ბმულით გადახდას. შესაცვლელად ჯერ ბმული გააუქმეთ.",
            Close = "დახურვა",
            ContactInvalid =
                "შეამოწმეთ მისამართი ან ტელეფონი (ტელეფონი — საერთაშორისო ფორმატში, «+»-ით).",
            SaveFirst = "ანგარიშის შენახვა ვერ მოხერხდა. სცადეთ ხელახლა.",
            Error = "ბმულის შექმნა ვერ მოხერხდა. სცადეთ ხელახლა.",
            ChannelCopy = "ბმულის კოპირება",
            ChannelEmail = "ელფოსტა",
            ChannelQr = "QR-კოდი",
            RefusalFeatureCountry = "ბმულით გადახდა ამ ობიექტის ქვეყანაში მიუწვდომელია.",
            RefusalFeatureOff = "ბმულით გადახდა ამ ობიექტისთვის გამორთულია.",
            RefusalPaylinkChannel = "გაგზავნის ეს წესი მიუწვდომელია.",
            RefusalPaylinkEmpty = "ანგარიში ცარიელია.",
            RefusalPaylinkExpired = "გადახდის ბმულს ვადა გაუვიდა.",
            RefusalPaylinkNoContact = "მიუთითეთ სტუმრის ელფოსტა ან ტელეფონი.",
            RefusalPaylinkNoOnlinePayment =
                "ჯერ ამ ობიექტისთვის ონლაინ გადახდა დააკავშირეთ.",
            RefusalPaylinkOffline = "კავშირი არ არის — ბმულს სერვერი ქმნის.",
            RefusalPaylinkRuNoInternetKkt =
                "რუსეთი: საჭიროა ინტერნეტ-ანგარიშსწორებისთვის რეგისტრირებული სალარო აპარატი.",
            RefusalPaylinkState =
                "ანგარიში უკვე გადახდილია, ნაწილობრივ გადახდილია ან უკვე ელოდება ბმულით გადახდას."
        },
        ["ru"] = new()
        {
            Title = "Отправить на оплату",
            CommandHint = "Отправить гостю ссылку на оплату этого счёта письмом или SMS",
            Intro =
                "Счёт сохранится, а гость получит ссылку и оплатит его онлайн. Счёт ждёт на кассе, пока не будет оплачен.",
            Channel = "Как отправить",
            Email = "E-mail гостя",
            Phone = "Телефон гостя",
            PhonePlaceholder = "+7 900 000-00-00",
            AmountLine = "К оплате: {amount}",
            Send = "Отправить ссылку",
            Sending = "Отправляем…",
            SentEmail = "Ссылка отправлена письмом.",
            SentSms = "Ссылка отправлена по SMS.",
            Issued = "Ссылка готова — скопируйте её или дайте гостю отсканировать QR-код.",
            Copy = "Скопировать ссылку",
            Copied = "Скопировано",
            QrHint = "Гость может отсканировать код камерой телефона.",
            Waiting = "Ждёт оплаты по ссылке до {time}",
            WaitingPaid = "Оплачено по ссылке",
            WaitingExpired =
                "Ссылка на оплату истекла — отправьте новую или примите оплату на кассе",
            WaitingCancelled = "Ссылка на оплату отменена",
            Open = "Ссылка",
            Check = "Проверить оплату",
            CancelLink = "Отменить ссылку",
            CancelConfirm = "Отменить ссылку? Гость больше не сможет по ней оплатить.",
            Cancelled = "Ссылка отменена",
            Frozen =
                "Счёт ждёт оплаты по ссылке. Чтобы изменить его, сначала отмените ссылку.",
            Close = "Закрыть",
            ContactInvalid =
                "Проверьте адрес или телефон (телефон — в международном формате, с «+»).",
            SaveFirst = "Не удалось сохранить счёт. Повторите.",
            Error = "Не удалось выпустить ссылку. Повторите.",
            ChannelCopy = "Скопировать ссылку",
            ChannelQr = "QR-код",
            RefusalFeatureCountry =
                "Оплата по ссылке недоступна в стране этой точки.",
            RefusalFeatureOff = "Оплата по ссылке выключена для этой точки.",
            RefusalPaylinkChannel = "Этот способ отправки недоступен.",
            RefusalPaylinkEmpty = "Счёт пустой.",
            RefusalPaylinkExpired = "Ссылка на оплату истекла.",
            RefusalPaylinkNoContact = "Укажите e-mail или телефон гостя.",
            RefusalPaylinkNoOnlinePayment =
                "Сначала подключите онлайн-оплату для этой точки.",
            RefusalPaylinkOffline = "Нет сети — ссылку выпускает сервер.",
            RefusalPaylinkRuNoInternetKkt =
                "Россия: нужна ККТ точки, зарегистрированная для расчётов в интернете.",
            RefusalPaylinkState =
                "Счёт уже оплачен, частично оплачен или уже ждёт оплаты по ссылке."
        },
        ["zh"] = new()
        {
            Title = "发送付款链接",
            CommandHint = "通过电子邮件或短信向客人发送此账单的付款链接",
            Intro =
                "账单将被保存，客人会收到链接并在线支付。账单在收银台等待付款。",
            Channel = "发送方式",
            Email = "客人电子邮件",
            Phone = "客人电话",
            PhonePlaceholder = "+86 138 0000 0000",
            AmountLine = "应付：{amount}",
            Send = "发送链接",
            Sending = "正在发送…",
            SentEmail = "链接已通过电子邮件发送。",
            SentSms = "链接已通过短信发送。",
            Issued = "链接已就绪——复制链接或让客人扫描二维码。",
            Copy = "复制链接",
            Copied = "已复制",
            QrHint = "客人可用手机摄像头扫描二维码。",
            Waiting = "等待通过链接付款，截止 {time}",
            WaitingPaid = "已通过链接付款",
            WaitingExpired = "付款链接已过期——请发送新链接或在收银台收款",
            WaitingCancelled = "付款链接已取消",
            Open = "链接",
            Check = "检查付款",
            CancelLink = "取消链接",
            CancelConfirm = "取消链接？客人将无法再通过它付款。",
            Cancelled = "链接已取消",
            Frozen = "账单正在等待通过链接付款。如需修改，请先取消链接。",
            Close = "关闭",
            ContactInvalid = "请检查邮箱或电话（电话使用以 + 开头的国际格式）。",
            SaveFirst = "无法保存账单，请重试。",
            Error = "无法创建链接，请重试。",
            ChannelCopy = "复制链接",
            ChannelEmail = "电子邮件",
            ChannelQr = "二维码",
            ChannelSms = "短信",
            RefusalFeatureCountry = "此门店所在国家不支持链接付款。",
            RefusalFeatureOff = "此门店已关闭链接付款。",
            RefusalPaylinkChannel = "此发送方式不可用。",
            RefusalPaylinkEmpty = "账单为空。",
            RefusalPaylinkExpired = "付款链接已过期。",
            RefusalPaylinkNoContact = "请输入客人的电子邮件或电话。",
            RefusalPaylinkNoOnlinePayment = "请先为此门店开通在线支付。",
            RefusalPaylinkOffline = "无网络——链接由服务器生成。",
            RefusalPaylinkRuNoInternetKkt =
                "俄罗斯：门店需要登记用于互联网结算的收银机。",
            RefusalPaylinkState = "账单已付款、部分付款或已在等待链接付款。"
        }
    };

    /// <summary>
    /// These initializers are the English wording. En uses all of them, and the other locales
    /// inherit any they don't set.
    /// </summary>
    public string Title { get; init; } = "Send for payment";
    public string CommandHint { get; init; } = "Send the guest a payment link for this bill by e-mail or SMS";
    public string Intro { get; init; } =
        "The bill is saved and the guest gets a link to pay it online. The bill waits on the till until it is paid.";
    public string Channel { get; init; } = "How to send";
    public string Email { get; init; } = "Guest e-mail";
    public string Phone { get; init; } = "Guest phone";
    public string EmailPlaceholder { get; init; } = "guest@example.com";
    public string PhonePlaceholder { get; init; } = "+995 555 000 111";
    /// <summary>
    /// "{amount}" here and "{time}" in Waiting must appear with exactly these names in every
    /// translation, because Fill matches the braces and the name literally. A translated or
    /// misspelt name would stay on screen as typed. The "ka" Waiting text attaches a suffix
    /// straight after the closing brace, which still matches.
    /// </summary>
    public string AmountLine { get; init; } = "To pay: {amount}";
    public string Send { get; init; } = "Send link";
    public string Sending { get; init; } = "Sending…";
    public string SentEmail { get; init; } = "The link has been sent by e-mail.";
    public string SentSms { get; init; } = "The link has been sent by SMS.";
    public string Issued { get; init; } = "The link is ready — copy it or let the guest scan the QR code.";
    public string Copy { get; init; } = "Copy link";
    public string Copied { get; init; } = "Copied";
    public string QrHint { get; init; } = "The guest can scan the code with a phone camera.";
    public string Waiting { get; init; } = "Waiting for payment by link until {time}";
    public string WaitingPaid { get; init; } = "Paid by link";
    public string WaitingExpired { get; init; } =
        "The payment link has expired — send a new one or take payment at the till";
    public string WaitingCancelled { get; init; } = "The payment link was cancelled";
    public string Open { get; init; } = "Link";
    public string Check { get; init; } = "Check payment";
    public string CancelLink { get; init; } = "Cancel link";
    public string CancelConfirm { get; init; } = "Cancel the link? The guest will no longer be able to pay with it.";
    public string Cancelled { get; init; } = "Link cancelled";
    public string Frozen { get; init; } = "The bill is waiting for payment by link. Cancel the link to change it.";
    public string Close { get; init; } = "Close";
    public string ContactInvalid { get; init; } =
        "Check the address or phone number (phone — in international format, starting with +).";
    public string SaveFirst { get; init; } = "Could not save the bill. Try again.";
    public string Error { get; init; } = "Could not create the link. Try again.";

    // Wire codes map to display wording. An unknown channel code is shown as
    // it is; an unknown refusal code has no text.
    public string ChannelCopy { get; init; } = "Copy link";
    public string ChannelEmail { get; init; } = "E-mail";
    public string ChannelQr { get; init; } = "QR code";
    public string ChannelSms { get; init; } = "SMS";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Email" or "SMS" fall through and are shown as the
    /// raw code.
    /// </summary>
    public string ChannelLabel(string channel) =>
        channel switch
        {
            "copy" => ChannelCopy,
            "email" => ChannelEmail,
            "qr" => ChannelQr,
            "sms" => ChannelSms,
            _ => channel
        };
    public string RefusalFeatureCountry { get; init; } = "Payment links are not available in this location’s country.";
    public string RefusalFeatureOff { get; init; } = "Payment links are turned off for this location.";
    public string RefusalPaylinkChannel { get; init; } = "This sending method is not available.";
    public string RefusalPaylinkEmpty { get; init; } = "The bill is empty.";
    public string RefusalPaylinkExpired { get; init; } = "The payment link has expired.";
    public string RefusalPaylinkNoContact { get; init; } = "Enter the guest’s e-mail or phone.";
    public string RefusalPaylinkNoOnlinePayment { get; init; } = "Connect online payments for this location first.";
    public string RefusalPaylinkOffline { get; init; } = "No connection — the link is issued by the server.";
    public string RefusalPaylinkRuNoInternetKkt { get; init; } =
        "Russia: the location needs a cash register registered for internet payments.";
    public string RefusalPaylinkState { get; init; } =
        "This bill is already paid, partly paid or already waiting for payment by link.";

    /// <summary>
    /// Returns null for any code not listed, including a known code in different case. The caller
    /// needs its own wording for that case.
    /// </summary>
    public string? RefusalText(string code) =>
        code switch
        {
            "feature.country" => RefusalFeatureCountry,
            "feature.off" => RefusalFeatureOff,
            "paylink.channel" => RefusalPaylinkChannel,
            "paylink.empty" => RefusalPaylinkEmpty,
            "paylink.expired" => RefusalPaylinkExpired,
            "paylink.no_contact" => RefusalPaylinkNoContact,
            "paylink.no_online_payment" => RefusalPaylinkNoOnlinePayment,
            "paylink.offline" => RefusalPaylinkOffline,
            "paylink.ru_no_internet_kkt" => RefusalPaylinkRuNoInternetKkt,
            "paylink.state" => RefusalPaylinkState,
            _ => null
        };

    /// <summary>
    /// Cuts a locale tag down to its language part and returns the matching table. Null, blank or
    /// unlisted input gets the English one. For example "ru-RU", "RU_ru" and " zh_Hans_CN " select
    /// "ru", "ru" and "zh", while "de-DE" gets English. Every caller for a language gets the same
    /// shared instance. Its init-only properties can't be changed after construction, so a variant
    /// has to be made with `with`.
    /// </summary>
    public static PosPayLinkTexts ForLocale(string? locale)
    {
        // Split always yields at least one element, so [0] is valid even for an empty string.
        // ToLowerInvariant keeps the result the same whatever the current culture is. Splitting on
        // both '-' and '_' accepts "zh-CN" and "zh_CN" alike.
        var lang = (locale ?? "")
            .Trim()
            .ToLowerInvariant()
            .Split('-', '_')[0];
        // Older language codes are mapped to their current forms before the lookup. Any result
        // that has no entry in ByLocale still ends in English.
        lang = lang switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => lang
        };
        return ByLocale.TryGetValue(lang, out var texts) ? texts : En;
    }

    /// <summary>
    /// Replaces every occurrence of "{name}" with value, matching case-sensitively and ordinally. A
    /// string without the placeholder comes back unchanged. Fill(AmountLine, "amount", "12.50")
    /// gives "To pay: 12.50". Only one name is handled per call, so text holding several
    /// placeholders needs one call per name.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
