/*
 * Holds every user-facing string for the receipt-before-payment flow: a sheet of English defaults
 * plus complete Russian and Chinese sheets. ForLocale maps a locale tag to one of three shared,
 * immutable instances. Fill then substitutes the named placeholders. Because the defaults live in
 * property initializers, any property a locale sheet does not set shows in English.
 */
namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>Тексты PosFiscalFirst — ru, en и zh. Остальные локали — по умолчанию английский.</summary>
public sealed record PosFiscalFirstTexts
{
    public string BarTitle { get; init; } = "Receipt printed — waiting for payment";
    /// <summary>
    /// Callers fill {method} and {amount}; the other locale sheets keep the same placeholder names,
    /// because Fill matches them literally.
    /// </summary>
    public string BarDesc { get; init; } = "{method} · {amount}. The money has not been taken yet.";
    public string MethodCash { get; init; } = "Cash";
    public string MethodCard { get; init; } = "Card";
    public string Confirm { get; init; } = "Payment received";
    public string ConfirmHint { get; init; } = "Press when you have the money: cash taken, or a terminal not linked to the register approved the payment.";
    public string RetryTerminal { get; init; } = "Retry on the terminal";
    public string Refund { get; init; } = "Refund receipt";
    public string RefundAsk { get; init; } = "The guest did not pay. Print a refund-of-income receipt for {amount}? The bill will be open again.";
    public string OtherMethod { get; init; } = "Another method";
    /// <summary>
    /// Three placeholders: {from} and {to} for the payment methods and {amount} for the sum.
    /// </summary>
    public string OtherAsk { get; init; } = "The guest pays differently: {from} → {to}. The register will print two correction receipts (refund of income and income) for {amount}.";
    public string Cancel { get; init; } = "Cancel";
    public string NoKkt { get; init; } = "The location fiscal register is unavailable — with receipt-before-payment the register does not take money without a receipt. Connect the register (bridge) and try again.";
    public string LinePaid { get; init; } = "A receipt before payment is already printed for this bill. Finish it: “Payment received” or “Refund receipt”.";
    public string Mixed { get; init; } = "With receipt-before-payment, payment is by one method: cash or card. Split and other methods — after a refund receipt.";
    public string PunchFailed { get; init; } = "The receipt before payment was not printed — do not take the money.";
    public string Printed { get; init; } = "Receipt before payment printed";
    /// <summary>
    /// {amount} is the receipt total and {now} the current bill total. Fill(Changed,
    /// ("amount","500"), ("now","650")) yields "... (500 → 650) ...".
    /// </summary>
    public string Changed { get; init; } = "The bill changed after the receipt ({amount} → {now}). Issue a “Refund receipt” and take the payment again.";
    public string Refunded { get; init; } = "Refund receipt printed. The bill is open again — you can take the payment again.";
    public string RefundFailed { get; init; } = "The refund receipt was not printed";
    public string NoRefund { get; init; } = "The fiscal register supports neither a refund receipt nor an itemized correction receipt. Issue the refund via “Hardware → Correction receipt”.";
    public string NoCorrection { get; init; } = "The fiscal register does not support itemized correction receipts. Issue a “Refund receipt” and take the payment again with another method.";
    public string OtherDone { get; init; } = "Correction receipts printed — payment method: {method}.";
    public string OtherFailed { get; init; } = "Correction receipts were not printed";
    /// <summary>
    /// Same wording as Confirm, but kept as a separate property so each locale can set it on its
    /// own.
    /// </summary>
    public string Command { get; init; } = "Payment received";
    public string AwaitingBadge { get; init; } = "Awaiting payment confirmation";
    public string AwaitingTable { get; init; } = "{order} · receipt printed, awaiting payment confirmation";
    /// <summary>
    /// {n} is the count of bills whose receipt is printed but whose payment is unconfirmed.
    /// </summary>
    public string Checklist { get; init; } = "Receipts without payment (pre-payment receipt printed, payment not confirmed): {n}";
    public string UnsavedSwitch { get; init; } = "A pre-payment receipt was printed for this new bill. Finish it here — “Payment received” or “Refund receipt” — before opening another bill.";

    /// <summary>
    /// Only the language part before the first '-' or '_' is compared, ignoring case: "ru-RU" and
    /// "RU_ru" give Ru, "zh-Hans" gives Zh. Null becomes "", which splits to a single empty part,
    /// as does "" itself, so both fall back to En, like "pt-BR" does.
    /// </summary>
    public static PosFiscalFirstTexts ForLocale(string locale) =>
        (locale ?? "").Split('-', '_')[0].ToLowerInvariant() switch
        {
            "ru" => Ru,
            "zh" => Zh,
            _ => En,
        };

    /// <summary>
    /// Replaces each "{key}" with its value, in the order the pairs are given. With no pairs the
    /// string comes back unchanged. A placeholder with no pair stays as literal text like "{now}".
    /// </summary>
    public static string Fill(string s, params (string K, string V)[] vars)
    {
        // Replacement is ordinal and runs on the already-substituted string, so a value that
        // itself contains a later key such as "{now}" would also be replaced.
        foreach (var (k, v) in vars) s = s.Replace("{" + k + "}", v, StringComparison.Ordinal);
        return s;
    }

    /// <summary>
    /// Sets all 29 properties, so no English default shows through. A property added later must be
    /// set here too, or Russian users see English.
    /// </summary>
    private static readonly PosFiscalFirstTexts Ru = new()
    {
        BarTitle = "Чек пробит — ждём оплату",
        BarDesc = "{method} · {amount}. Деньги ещё не приняты.",
        MethodCash = "Наличные",
        MethodCard = "Карта",
        Confirm = "Оплата получена",
        ConfirmHint = "Нажмите, когда деньги у вас: наличные приняты или терминал без связи с кассой одобрил оплату.",
        RetryTerminal = "Повторить на терминале",
        Refund = "Чек возврата",
        RefundAsk = "Гость не оплатил. Пробить чек возврата прихода на {amount}? Счёт снова станет открытым.",
        OtherMethod = "Другой способ",
        OtherAsk = "Гость платит иначе: {from} → {to}. Касса пробьёт два чека коррекции (возврат прихода и приход) на {amount}.",
        Cancel = "Отмена",
        NoKkt = "ККТ точки недоступна — при чеке до оплаты касса не принимает деньги без чека. Подключите кассу (мост) и повторите.",
        LinePaid = "По этому счёту уже пробит чек до оплаты. Завершите его: «Оплата получена» или «Чек возврата».",
        Mixed = "При чеке до оплаты расчёт — одним способом: наличными или картой. Разделение и другие способы — после чека возврата.",
        PunchFailed = "Чек до оплаты не пробит — деньги не принимайте.",
        Printed = "Чек до оплаты пробит",
        Changed = "Счёт изменился после чека ({amount} → {now}). Оформите «Чек возврата» и проведите оплату заново.",
        Refunded = "Чек возврата пробит. Счёт снова открыт — оплату можно провести заново.",
        RefundFailed = "Чек возврата не пробит",
        NoRefund = "ККТ не умеет ни чек возврата, ни чек коррекции по позициям. Оформите возврат через «Оборудование → Чек коррекции».",
        NoCorrection = "ККТ не умеет чек коррекции по позициям. Оформите «Чек возврата» и проведите оплату заново другим способом.",
        OtherDone = "Пробиты чеки коррекции — способ оплаты: {method}.",
        OtherFailed = "Чеки коррекции не пробиты",
        Command = "Оплата получена",
        AwaitingBadge = "Ждёт подтверждения оплаты",
        AwaitingTable = "{order} · чек пробит, ждёт подтверждения оплаты",
        Checklist = "Чеки без оплаты (чек до оплаты пробит, оплата не подтверждена): {n}",
        UnsavedSwitch = "По новому счёту пробит чек до оплаты. Завершите его здесь: «Оплата получена» или «Чек возврата», — потом открывайте другой счёт.",
    };

    /// <summary>
    /// Also sets all 29 properties with the same placeholder names. Any property it misses falls
    /// back to the English initializer.
    /// </summary>
    private static readonly PosFiscalFirstTexts Zh = new()
    {
        BarTitle = "收据已打印——等待付款",
        BarDesc = "{method} · {amount}。尚未收款。",
        MethodCash = "现金",
        MethodCard = "银行卡",
        Confirm = "已收到付款",
        ConfirmHint = "收到款项后按此按钮：已收现金，或未连接收银机的终端已批准付款。",
        RetryTerminal = "在终端上重试",
        Refund = "退款收据",
        RefundAsk = "客人未付款。打印 {amount} 的收入退回收据？账单将重新打开。",
        OtherMethod = "其他方式",
        OtherAsk = "客人改用其他方式付款：{from} → {to}。收银机将打印两张更正收据（收入退回和收入），金额 {amount}。",
        Cancel = "取消",
        NoKkt = "门店税控收银机不可用——启用付款前收据时，没有收据不能收款。请连接收银机（桥接）后重试。",
        LinePaid = "该账单已打印付款前收据。请先完成：“已收到付款”或“退款收据”。",
        Mixed = "启用付款前收据时，只能用一种方式付款：现金或银行卡。拆分和其他方式——请先开具退款收据。",
        PunchFailed = "付款前收据未打印——请勿收款。",
        Printed = "付款前收据已打印",
        Changed = "收据打印后账单已变更（{amount} → {now}）。请开具“退款收据”后重新收款。",
        Refunded = "退款收据已打印。账单已重新打开——可以重新收款。",
        RefundFailed = "退款收据未打印",
        NoRefund = "税控收银机既不支持退款收据，也不支持按商品更正收据。请通过“设备 → 更正收据”办理退款。",
        NoCorrection = "税控收银机不支持按商品更正收据。请开具“退款收据”，然后用其他方式重新收款。",
        OtherDone = "更正收据已打印——付款方式：{method}。",
        OtherFailed = "更正收据未打印",
        Command = "已收到付款",
        AwaitingBadge = "等待确认付款",
        AwaitingTable = "{order} · 已打印小票，等待确认付款",
        Checklist = "未付款的小票（已打印付款前小票，付款未确认）：{n}",
        UnsavedSwitch = "此新账单已打印付款前小票。请先在此完成：「已收到付款」或「退款收据」，再打开其他账单。",
    };

    /// <summary>
    /// Uses only the initializer defaults. It is the fallback for every language other than ru and
    /// zh.
    /// </summary>
    private static readonly PosFiscalFirstTexts En = new();
}
