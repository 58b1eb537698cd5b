/*
 * Holds every user-facing string of the prepayment panel as one immutable record whose property
 * initializers are the English texts; Ru and Zh are shared static instances that override all
 * thirty properties through object initializers. ForLocale picks one of the three instances from a
 * language tag, Why turns an AdvanceBlock reason into its message, and Fill puts an error into the
 * two templates that carry an {error} token. Because the properties are init-only, a caller that
 * needs a variant makes a copy with a `with` expression rather than changing a shared instance.
 */
namespace Garvora.Pos.Money.Advance;

/// <summary>
/// Display strings of the prepayment panel in the till's locale, so the few
/// Russian and Chinese strings of this feature are kept in one place.
/// </summary>
public sealed record PosAdvanceTexts
{
    /// <summary>
    /// Same default text as Confirm, so a translation can give the two different wording without
    /// either affecting the other.
    /// </summary>
    public string Command { get; init; } = "Take prepayment";

    public string Title { get; init; } = "Prepayment / advance";

    public string AmountLabel { get; init; } = "Prepayment amount";

    public string Remaining { get; init; } = "Up to";

    public string Method { get; init; } = "Payment method";

    public string Cash { get; init; } = "Cash";

    public string Card { get; init; } = "Card";

    public string Confirm { get; init; } = "Take prepayment";

    /// <summary>
    /// Defaults only apply to En; Ru and Zh set this and every other property explicitly, so a
    /// property left out of their initializers would silently show English.
    /// </summary>
    public string TooMuch { get; init; } = "Cannot exceed the remaining balance";

    /// <summary>The bill row the prepayment is shown as once recorded.</summary>
    public string Prepaid { get; init; } = "Prepaid";

    /// <summary>Title of the notice after a successful take.</summary>
    public string Taken { get; init; } = "Prepayment accepted";

    /// <summary>Title of the notice on failure.</summary>
    public string Error { get; init; } = "Could not record the prepayment";

    /// <summary>The line the prepayment is shown as.</summary>
    public string LineName { get; init; } = "Prepayment";

    public string Cancel { get; init; } = "Cancel";

    /// <summary>The neutral close of the success notice.</summary>
    public string Close { get; init; } = "Close";

    public string Retry { get; init; } = "Try again";

    public string Hint { get; init; } =
        "A prepayment receipt is printed now; the amount is offset when the bill is closed.";

    public string Loading { get; init; } = "Checking the bill and the cash register…";

    public string Saving { get; init; } = "Saving…";

    /// <summary>
    /// Wording states that the card payment happens on the terminal and the till only records it,
    /// so this is shown as a note rather than as a block reason from Why.
    /// </summary>
    public string CardNote { get; init; } = "Card: take the payment on the terminal first — the till only records it.";

    public string NotSaved { get; init; } = "Send the order first — a prepayment is taken against a saved bill.";

    public string Offline { get; init; } =
        "No connection: a prepayment needs the current bill, the receipt register and the shift.";

    public string NoShift { get; init; } = "Open the cash shift first.";

    /// <summary>
    /// Returned by Why for AdvanceBlock.FiscalUnknown.
    /// </summary>
    public string FiscalUnknown { get; init; } =
        "The cash register did not respond — check Garvora Bridge. Without the prepayment sign the receipt cannot be printed.";

    /// <summary>
    /// Returned by Why for AdvanceBlock.NoPrepaymentSign; the property name differs from the enum
    /// member, which matters when searching for it.
    /// </summary>
    public string NoSign { get; init; } =
        "This cash register driver does not support the payment method sign (tag 1214) — a prepayment receipt cannot be printed. Supported: ATOL, Pirit, Shtrih-M.";

    public string NothingDue { get; init; } = "The bill is already covered — nothing to prepay.";

    public string NoLines { get; init; } = "The ticket is empty.";

    public string BillMissing { get; init; } =
        "This bill is no longer on the server (closed, merged or removed) — open the bill again from “Open bills”.";

    /// <summary>
    /// Contains the literal {error} token that Fill replaces, so every translation must keep that
    /// token unchanged. This text and NotSignalled are not reachable through Why and are only used
    /// via Fill.
    /// </summary>
    public string FiscalFailed { get; init; } =
        "Prepayment saved, but the fiscal receipt failed: {error}. Issue a correction receipt.";

    /// <summary>
    /// Also a Fill template; the wording promises that Try again prints no second receipt.
    /// </summary>
    public string NotSignalled { get; init; } =
        "The receipt is printed, but the prepayment was not added to the order: {error}. Press “Try again” — no second receipt will be printed.";

    /// <summary>Locale by language tag — the till ships EN, RU and ZH.</summary>
    public static PosAdvanceTexts ForLocale(string? locale) =>
        (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0] switch
        {
            "ru" => Ru,
            "zh" => Zh,
            _ => En,
        };

    /// <summary>
    /// Maps each listed AdvanceBlock to the matching property of this instance, so the message
    /// follows whichever locale instance it is called on. Any value not listed falls to the discard
    /// arm and yields an empty string rather than throwing.
    /// </summary>
    public string Why(AdvanceBlock b) => b switch
    {
        AdvanceBlock.NoLines => NoLines,
        AdvanceBlock.NotSaved => NotSaved,
        AdvanceBlock.Offline => Offline,
        AdvanceBlock.NoShift => NoShift,
        AdvanceBlock.FiscalUnknown => FiscalUnknown,
        AdvanceBlock.NoPrepaymentSign => NoSign,
        AdvanceBlock.NothingDue => NothingDue,
        AdvanceBlock.BillMissing => BillMissing,
        _ => "",
    };

    /// <summary>
    /// Replaces every {error} occurrence in text; a null, empty or whitespace error becomes an em
    /// dash so the sentence still reads, e.g. Fill(En.FiscalFailed, " ") gives "...the fiscal
    /// receipt failed: —. Issue a correction receipt.". text must be non-null because Replace is
    /// called on it.
    /// </summary>
    public static string Fill(string text, string error) => text.Replace("{error}",
        string.IsNullOrWhiteSpace(error) ? "—" : error);

    /// <summary>
    /// Built with no initializer, so it carries exactly the property defaults; ForLocale also
    /// returns it for null, empty or unknown tags.
    /// </summary>
    public static PosAdvanceTexts En { get; } = new();

    /// <summary>
    /// Every property is set here, including both {error} templates with the token kept intact, so
    /// no English default leaks into the Russian panel.
    /// </summary>
    public static PosAdvanceTexts Ru { get; } = new()
    {
        Command = "Принять предоплату",
        Title = "Предоплата / аванс",
        AmountLabel = "Сумма предоплаты",
        Remaining = "Не больше",
        Method = "Способ оплаты",
        Cash = "Наличные",
        Card = "Карта",
        Confirm = "Принять предоплату",
        TooMuch = "Больше остатка к оплате",
        Prepaid = "Оплачено авансом",
        Taken = "Предоплата принята",
        Error = "Не удалось провести предоплату",
        LineName = "Предоплата",
        Cancel = "Отмена",
        Close = "Закрыть",
        Retry = "Повторить",
        Hint = "Сейчас пробивается чек предоплаты; при закрытии счёта сумма зачтётся.",
        Loading = "Проверяем счёт и кассу…",
        Saving = "Сохранение…",
        CardNote = "Карта: сначала проведите оплату на терминале — касса только записывает её.",
        NotSaved = "Сначала отправьте заказ — предоплата принимается к сохранённому счёту.",
        Offline = "Нет связи: для предоплаты нужны актуальный счёт, реестр чеков и смена.",
        NoShift = "Сначала откройте кассовую смену.",
        FiscalUnknown = "Касса не ответила — проверьте Garvora Bridge. Без признака предоплаты чек не пробить.",
        NoSign = "Драйвер этой ККТ не умеет признак способа расчёта (тег 1214) — чек предоплаты не пробить. Умеют: АТОЛ, Пирит, Штрих-М.",
        NothingDue = "Счёт уже покрыт — принимать нечего.",
        NoLines = "Чек пуст.",
        BillMissing = "Этого счёта на сервере уже нет (закрыт, объединён или удалён) — откройте счёт заново из «Открытых счетов».",
        FiscalFailed = "Предоплата записана, но фискальный чек не пробит: {error}. Оформите чек коррекции.",
        NotSignalled = "Чек пробит, но предоплата не записалась в заказ: {error}. Нажмите «Повторить» — второго чека не будет.",
    };

    /// <summary>
    /// Sets the same thirty properties as Ru and keeps the literal {error} token in FiscalFailed
    /// and NotSignalled, so Fill works the same for Chinese text.
    /// </summary>
    public static PosAdvanceTexts Zh { get; } = new()
    {
        Command = "收取预付款",
        Title = "预付款 / 定金",
        AmountLabel = "预付金额",
        Remaining = "最多",
        Method = "支付方式",
        Cash = "现金",
        Card = "银行卡",
        Confirm = "收取预付款",
        TooMuch = "不能超过剩余应付金额",
        Prepaid = "已预付",
        Taken = "预付款已收取",
        Error = "无法记录预付款",
        LineName = "预付款",
        Cancel = "取消",
        Close = "关闭",
        Retry = "重试",
        Hint = "现在打印预付款收据；结账时该金额将被抵扣。",
        Loading = "正在检查账单和收款机…",
        Saving = "正在保存…",
        CardNote = "银行卡：请先在终端上完成付款——收银台只记录它。",
        NotSaved = "请先发送订单——预付款只能用于已保存的账单。",
        Offline = "无网络：预付款需要最新账单、收据登记和班次。",
        NoShift = "请先开启收银班次。",
        FiscalUnknown = "收款机没有响应——请检查 Garvora Bridge。没有预付标志无法打印收据。",
        NoSign = "该收款机驱动不支持结算方式标志（标签 1214）——无法打印预付款收据。支持：ATOL、Pirit、Shtrih-M。",
        NothingDue = "账单已全部覆盖——无需预付。",
        NoLines = "小票为空。",
        BillMissing = "服务器上已没有此账单（已关闭、合并或删除）——请从“未结账单”重新打开账单。",
        FiscalFailed = "预付款已记录，但税控收据打印失败：{error}。请开具更正收据。",
        NotSignalled = "收据已打印，但预付款未写入订单：{error}。请按“重试”——不会打印第二张收据。",
    };
}
