/*
 * Holds English, Russian and Georgian string tables for the refund screens and hands out one
 * RefundText per locale, chosen by ForLocale from the prefix of a locale code. Each named property
 * reads one key through T, which checks the chosen table first and then English. Templates carry
 * named placeholders such as {amount}, {provider} and {reason}, which callers fill with Fill. The
 * helper methods at the end pick a string by refund failure or entry status, and use Fill for the
 * over-limit amount.
 */
namespace Garvora.Business.Orders;

/// <summary>The refund strings, one table per locale; keys missing from a locale fall back to English.</summary>
public sealed class RefundText
{
    /// <summary>
    /// The English table is the fallback for every locale, so it must hold every key any property
    /// reads. T indexes it directly, so a key missing both here and in the chosen table throws
    /// KeyNotFoundException. Ordinal comparison makes keys case-sensitive: "Refund" would not find
    /// "refund".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["refund"] = "Refund money",
        ["refundUpTo"] = "Refund money · up to {amount}",
        ["sheetTitle"] = "Refund to the guest",
        ["available"] = "Can be refunded: {amount}",
        ["pendingNote"] = "{amount} is still being confirmed by the bank — it is not offered again.",
        ["modeFull"] = "Everything",
        ["modeItems"] = "By items",
        ["modeAmount"] = "Amount",
        ["amountLabel"] = "Amount to refund",
        ["amountTooBig"] = "No more than {amount}",
        ["itemsHint"] = "Line totals of the selected items, no more than what can be refunded.",
        ["limitNote"] = "Your position can refund up to {amount} at a time.",
        ["overLimitNote"] = "Above your limit of {amount} — the owner refunds this.",
        ["reasonLabel"] = "Reason (optional)",
        ["reasonComplaint"] = "Guest complaint",
        ["reasonWrongOrder"] = "Wrong order",
        ["reasonLate"] = "Late or not delivered",
        ["next"] = "Next · {amount}",
        ["cancel"] = "Cancel",
        ["back"] = "Back",
        ["confirmTitle"] = "Refund {amount}?",
        ["confirmBody"] = "The money goes back to the guest's card via {provider}.",
        ["confirmBodyNoProvider"] = "The money goes back to the guest's card.",
        ["confirmIrreversible"] = "A refund cannot be undone.",
        ["confirmReason"] = "Reason: {reason}",
        ["confirmButton"] = "Refund {amount}",
        ["sending"] = "Refunding…",
        ["historyTitle"] = "Refunds",
        ["statusCompleted"] = "refunded",
        ["statusPending"] = "waiting for the bank",
        ["statusUnknown"] = "bank did not answer — check",
        ["recheck"] = "Check again",
        ["fullyRefunded"] = "The online payment has been refunded in full.",
        ["atTill"] = "Not paid online — refund at the POS.",
        ["noRight"] = "Online payments are refunded by the owner or an employee with the right to refund online payments.",
        ["doneCompleted"] = "Refunded {amount}",
        ["donePending"] = "Refund of {amount} sent — waiting for the bank to confirm",
        ["doneDuplicate"] = "This refund was already made — no money was sent twice",
        ["receiptFailed"] = "The refund receipt was not recorded — check it in the web admin.",
        ["notDone"] = "Refund: not done",
        ["noAnswer"] = "Refund: no answer from the server",
        ["retry"] = "Retry",
        ["dismiss"] = "Dismiss",
        ["failNetwork"] = "the refund may have gone through — check the order; Retry will not refund twice",
        ["failSession"] = "sign in again",
        ["failNotAllowed"] = "you don't have the right to refund online payments",
        ["failOverLimit"] = "the amount is above your limit of {amount}",
        ["failAtTill"] = "this payment can't be refunded online — refund it at the POS or in the payment provider's dashboard",
        ["failNothing"] = "everything has already been refunded",
        ["failNotFound"] = "order not found",
        ["failUnavailable"] = "refunds are not available for this account",
        ["failProvider"] = "the bank declined — Retry is safe, it will not refund twice",
        ["failOutcomeUnknown"] = "the bank did not answer — the money may have gone; Retry checks without refunding twice",
        ["failInProgress"] = "a refund for this payment is already in progress — try again in a minute",
        ["failReconcile"] = "the bank and our records disagree — check it in the bank dashboard or the web admin",
        ["failServer"] = "server error — try again",
    };

    /// <summary>
    /// Must stay below En because static initializers run in text order, so En is already built
    /// when this line wraps it. Moving it above En would hand the constructor null. For this
    /// instance, the fallback in T reads the same table a second time.
    /// </summary>
    internal static readonly RefundText EnLabels = new(En);

    /// <summary>
    /// Russian strings, keyed exactly as in En. A key left out here would show the English text
    /// rather than fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["refund"] = "Вернуть деньги",
        ["refundUpTo"] = "Вернуть деньги · до {amount}",
        ["sheetTitle"] = "Возврат гостю",
        ["available"] = "Можно вернуть: {amount}",
        ["pendingNote"] = "{amount} ещё подтверждает банк — повторно не предлагаем.",
        ["modeFull"] = "Всё",
        ["modeItems"] = "По позициям",
        ["modeAmount"] = "Сумма",
        ["amountLabel"] = "Сумма возврата",
        ["amountTooBig"] = "Не больше {amount}",
        ["itemsHint"] = "Сумма строк выбранных позиций, но не больше, чем можно вернуть.",
        ["limitNote"] = "Ваша должность возвращает до {amount} за раз.",
        ["overLimitNote"] = "Больше вашего потолка {amount} — такой возврат делает владелец.",
        ["reasonLabel"] = "Причина (необязательно)",
        ["reasonComplaint"] = "Жалоба гостя",
        ["reasonWrongOrder"] = "Ошибка в заказе",
        ["reasonLate"] = "Опоздали или не доставили",
        ["next"] = "Далее · {amount}",
        ["cancel"] = "Отмена",
        ["back"] = "Назад",
        ["confirmTitle"] = "Вернуть {amount}?",
        ["confirmBody"] = "Деньги вернутся на карту гостя через {provider}.",
        ["confirmBodyNoProvider"] = "Деньги вернутся на карту гостя.",
        ["confirmIrreversible"] = "Возврат нельзя отменить.",
        ["confirmReason"] = "Причина: {reason}",
        ["confirmButton"] = "Вернуть {amount}",
        ["sending"] = "Возвращаем…",
        ["historyTitle"] = "Возвраты",
        ["statusCompleted"] = "возвращено",
        ["statusPending"] = "ждёт банк",
        ["statusUnknown"] = "банк не ответил — проверить",
        ["recheck"] = "Проверить ещё раз",
        ["fullyRefunded"] = "Онлайн-оплата возвращена полностью.",
        ["atTill"] = "Оплачено не онлайн — возврат в кассе.",
        ["noRight"] = "Онлайн-оплату возвращает владелец или сотрудник с правом возврата онлайн-оплат.",
        ["doneCompleted"] = "Возвращено {amount}",
        ["donePending"] = "Возврат {amount} отправлен — ждём подтверждения банка",
        ["doneDuplicate"] = "Этот возврат уже был — второй раз деньги не ушли",
        ["receiptFailed"] = "Чек возврата не записан — проверьте в веб-админке.",
        ["notDone"] = "Возврат: не выполнен",
        ["noAnswer"] = "Возврат: сервер не ответил",
        ["retry"] = "Повторить",
        ["dismiss"] = "Скрыть",
        ["failNetwork"] = "возврат мог пройти — проверьте заказ; «Повторить» второй раз не вернёт",
        ["failSession"] = "войдите заново",
        ["failNotAllowed"] = "у вас нет права возврата онлайн-оплат",
        ["failOverLimit"] = "сумма выше вашего потолка {amount}",
        ["failAtTill"] = "эту оплату нельзя вернуть онлайн — верните в кассе или в кабинете платёжной системы",
        ["failNothing"] = "всё уже возвращено",
        ["failNotFound"] = "заказ не найден",
        ["failUnavailable"] = "возвраты недоступны для этого аккаунта",
        ["failProvider"] = "банк отказал — «Повторить» безопасно, дважды не вернёт",
        ["failOutcomeUnknown"] = "банк не ответил — деньги могли уйти; «Повторить» проверит, дважды не вернёт",
        ["failInProgress"] = "по этой оплате уже идёт возврат — повторите через минуту",
        ["failReconcile"] = "банк и наш учёт расходятся — сверьте в кабинете банка или в веб-админке",
        ["failServer"] = "ошибка сервера — повторите",
    };

    /// <summary>
    /// Must stay below RuTable so that the table exists when static initialization reaches this
    /// line.
    /// </summary>
    internal static readonly RefundText Ru = new(RuTable);

    /// <summary>
    /// Georgian strings with the same keys. Some templates attach a suffix right after a
    /// placeholder; Fill replaces only the braces and the name, so the suffix stays in place.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["refund"] = "თანხის დაბრუნება",
        ["refundUpTo"] = "თანხის დაბრუნება · {amount}-მდე",
        ["sheetTitle"] = "სტუმრისთვის დაბრუნება",
        ["available"] = "შეიძლება დაბრუნდეს: {amount}",
        ["pendingNote"] = "{amount} ჯერ კიდევ ბანკის დადასტურებას ელოდება — ხელახლა არ შემოგთავაზებთ.",
        ["modeFull"] = "სრულად",
        ["modeItems"] = "პოზიციებით",
        ["modeAmount"] = "თანხა",
        ["amountLabel"] = "დასაბრუნებელი თანხა",
        ["amountTooBig"] = "არაუმეტეს {amount}",
        ["itemsHint"] = "არჩეული პოზიციების ჯამი, მაგრამ არაუმეტეს დასაბრუნებელისა.",
        ["limitNote"] = "თქვენი თანამდებობა ერთჯერადად აბრუნებს {amount}-მდე.",
        ["overLimitNote"] = "აღემატება თქვენს ლიმიტს {amount} — ასეთ დაბრუნებას მფლობელი აკეთებს.",
        ["reasonLabel"] = "მიზეზი (არასავალდებულო)",
        ["reasonComplaint"] = "სტუმრის საჩივარი",
        ["reasonWrongOrder"] = "შეცდომა შეკვეთაში",
        ["reasonLate"] = "დააგვიანეს ან არ მიიტანეს",
        ["next"] = "შემდეგი · {amount}",
        ["cancel"] = "გაუქმება",
        ["back"] = "უკან",
        ["confirmTitle"] = "დავაბრუნოთ {amount}?",
        ["confirmBody"] = "თანხა სტუმრის ბარათზე დაბრუნდება {provider}-ით.",
        ["confirmBodyNoProvider"] = "თანხა სტუმრის ბარათზე დაბრუნდება.",
        ["confirmIrreversible"] = "დაბრუნების გაუქმება შეუძლებელია.",
        ["confirmReason"] = "მიზეზი: {reason}",
        ["confirmButton"] = "დაბრუნება {amount}",
        ["sending"] = "ვაბრუნებთ…",
        ["historyTitle"] = "დაბრუნებები",
        ["statusCompleted"] = "დაბრუნებულია",
        ["statusPending"] = "ბანკს ელოდება",
        ["statusUnknown"] = "ბანკმა არ უპასუხა — შეამოწმეთ",
        ["recheck"] = "ხელახლა შემოწმება",
        ["fullyRefunded"] = "ონლაინ გადახდა სრულად დაბრუნდა.",
        ["atTill"] = "გადახდილია არა ონლაინ — დაბრუნება სალაროში.",
        ["noRight"] = "ონლაინ გადახდას აბრუნებს მფლობელი ან თანამშრომელი ონლაინ გადახდების დაბრუნების უფლებით.",
        ["doneCompleted"] = "დაბრუნდა {amount}",
        ["donePending"] = "დაბრუნება {amount} გაიგზავნა — ველოდებით ბანკის დადასტურებას",
        ["doneDuplicate"] = "ეს დაბრუნება უკვე შესრულდა — თანხა მეორედ არ გაგზავნილა",
        ["receiptFailed"] = "დაბრუნების ჩეკი არ ჩაიწერა — შეამოწმეთ ვებ-ადმინში.",
        ["notDone"] = "დაბრუნება: არ შესრულდა",
        ["noAnswer"] = "დაბრუნება: სერვერმა არ უპასუხა",
        ["retry"] = "ხელახლა ცდა",
        ["dismiss"] = "დამალვა",
        ["failNetwork"] = "დაბრუნება შესაძლოა შესრულდა — შეამოწმეთ შეკვეთა; „გამეორება“ მეორედ არ დააბრუნებს",
        ["failSession"] = "შედით ხელახლა",
        ["failNotAllowed"] = "ონლაინ გადახდების დაბრუნების უფლება არ გაქვთ",
        ["failOverLimit"] = "თანხა აღემატება თქვენს ლიმიტს {amount}",
        ["failAtTill"] = "ამ გადახდის ონლაინ დაბრუნება შეუძლებელია — დააბრუნეთ სალაროში ან გადახდის სისტემის კაბინეტში",
        ["failNothing"] = "ყველაფერი უკვე დაბრუნებულია",
        ["failNotFound"] = "შეკვეთა ვერ მოიძებნა",
        ["failUnavailable"] = "დაბრუნება ამ ანგარიშისთვის მიუწვდომელია",
        ["failProvider"] = "ბანკმა უარი თქვა — „გამეორება“ უსაფრთხოა, მეორედ არ დააბრუნებს",
        ["failOutcomeUnknown"] = "ბანკმა არ უპასუხა — თანხა შესაძლოა წავიდა; „გამეორება“ შეამოწმებს, მეორედ არ დააბრუნებს",
        ["failInProgress"] = "ამ გადახდაზე დაბრუნება უკვე მიმდინარეობს — სცადეთ ერთ წუთში",
        ["failReconcile"] = "ბანკი და ჩვენი აღრიცხვა არ ემთხვევა — შეამოწმეთ ბანკის კაბინეტში ან ვებ-ადმინში",
        ["failServer"] = "სერვერის შეცდომა — სცადეთ ხელახლა",
    };

    /// <summary>
    /// Built after KaTable for the same initialization-order reason as Ru.
    /// </summary>
    internal static readonly RefundText Ka = new(KaTable);

    /// <summary>
    /// The table this instance reads first; for EnLabels it is En itself.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    /// <summary>
    /// The constructor is private, so the three static instances are the only ones, and callers
    /// reach them through ForLocale or the internal fields.
    /// </summary>
    private RefundText(IReadOnlyDictionary<string, string> t) => this._t = t;

    /// <summary>
    /// Two-step lookup: the instance's own table, then En. Example: if Ka lacked "recheck",
    /// Ka.Recheck would return "Check again".
    /// </summary>
    private string T(string key) => this._t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>
    /// The raw table, without the English fallback, so it shows exactly which keys a locale
    /// defines. Indexing it with a missing key throws instead of falling back.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Table => this._t;

    /// <summary>
    /// Each property below reads one key through T on every access. Nothing is cached, so a value
    /// depends only on which instance is used.
    /// </summary>
    public string Refund => this.T("refund");

    /// <summary>
    /// Contains {amount}. Like the other templates, it comes back unfilled and needs Fill before
    /// display.
    /// </summary>
    public string RefundUpTo => this.T("refundUpTo");

    public string SheetTitle => this.T("sheetTitle");

    public string Available => this.T("available");

    public string PendingNote => this.T("pendingNote");

    public string ModeFull => this.T("modeFull");

    public string ModeItems => this.T("modeItems");

    public string ModeAmount => this.T("modeAmount");

    public string AmountLabel => this.T("amountLabel");

    public string AmountTooBig => this.T("amountTooBig");

    public string ItemsHint => this.T("itemsHint");

    public string LimitNote => this.T("limitNote");

    public string OverLimitNote => this.T("overLimitNote");

    public string ReasonLabel => this.T("reasonLabel");

    /// <summary>
    /// These three labels are paired with wire codes in ReasonPresets; only the labels change with
    /// the locale.
    /// </summary>
    public string ReasonComplaint => this.T("reasonComplaint");

    public string ReasonWrongOrder => this.T("reasonWrongOrder");

    public string ReasonLate => this.T("reasonLate");

    /// <summary>
    /// Next, ConfirmTitle and ConfirmButton all expect {amount} to be filled through Fill.
    /// </summary>
    public string Next => this.T("next");

    public string Cancel => this.T("cancel");

    public string Back => this.T("back");

    public string ConfirmTitle => this.T("confirmTitle");

    /// <summary>
    /// Takes {provider}. ConfirmBodyNoProvider is the wording when there is no provider name to
    /// fill in.
    /// </summary>
    public string ConfirmBody => this.T("confirmBody");

    public string ConfirmBodyNoProvider => this.T("confirmBodyNoProvider");

    public string ConfirmIrreversible => this.T("confirmIrreversible");

    /// <summary>
    /// Takes {reason}, which the caller fills through Fill.
    /// </summary>
    public string ConfirmReason => this.T("confirmReason");

    public string ConfirmButton => this.T("confirmButton");

    public string Sending => this.T("sending");

    public string HistoryTitle => this.T("historyTitle");

    /// <summary>
    /// EntryStatus chooses among these three status strings. A completed entry gets StatusCompleted
    /// whatever its outcome-unknown flag says; otherwise the flag picks StatusUnknown over
    /// StatusPending.
    /// </summary>
    public string StatusCompleted => this.T("statusCompleted");

    public string StatusPending => this.T("statusPending");

    public string StatusUnknown => this.T("statusUnknown");

    public string Recheck => this.T("recheck");

    public string FullyRefunded => this.T("fullyRefunded");

    public string AtTill => this.T("atTill");

    public string NoRight => this.T("noRight");

    public string DoneCompleted => this.T("doneCompleted");

    public string DonePending => this.T("donePending");

    public string DoneDuplicate => this.T("doneDuplicate");

    public string ReceiptFailed => this.T("receiptFailed");

    /// <summary>
    /// NotDone and NoAnswer begin the line that FailureLine builds. NoAnswer is used for Network
    /// and OutcomeUnknown failures, and NotDone for every other failure.
    /// </summary>
    public string NotDone => this.T("notDone");

    public string NoAnswer => this.T("noAnswer");

    public string Retry => this.T("retry");

    public string Dismiss => this.T("dismiss");

    /// <summary>
    /// The Fail strings are lowercase fragments because FailureLine appends them after a prefix and
    /// a dash. FailureText maps each RefundFailure to one of them.
    /// </summary>
    public string FailNetwork => this.T("failNetwork");

    public string FailSession => this.T("failSession");

    public string FailNotAllowed => this.T("failNotAllowed");

    /// <summary>
    /// The only failure fragment with a placeholder. FailureText fills {amount} with the limit it
    /// is given, or with a dash when that limit is null.
    /// </summary>
    public string FailOverLimit => this.T("failOverLimit");

    public string FailAtTill => this.T("failAtTill");

    public string FailNothing => this.T("failNothing");

    public string FailNotFound => this.T("failNotFound");

    public string FailUnavailable => this.T("failUnavailable");

    public string FailProvider => this.T("failProvider");

    public string FailOutcomeUnknown => this.T("failOutcomeUnknown");

    public string FailInProgress => this.T("failInProgress");

    public string FailReconcile => this.T("failReconcile");

    /// <summary>
    /// FailureText also uses this as its default for any RefundFailure value that has no arm of its
    /// own.
    /// </summary>
    public string FailServer => this.T("failServer");

    /// <summary><c>{amount}</c>-style substitution (the locale strings use one placeholder per slot).</summary>
    public static string Fill(string template, params (string Key, object Value)[] pairs)
    {
        // Strings are immutable, so each Replace below returns a new string and the caller's
        // template is left untouched.
        var s = template;
        // Each pair replaces every occurrence of its {key}, using ordinal, case-sensitive
        // matching, in the order given. A null value becomes empty, a key absent from the template
        // changes nothing, and a placeholder with no pair stays as written. Example: Fill("Refund
        // {amount}", ("amount", "12.50")) gives "Refund 12.50". Because pairs run in sequence,
        // later pairs also search text that an earlier pair inserted.
        foreach (var (key, value) in pairs) s = s.Replace("{" + key + "}", value?.ToString() ?? "", StringComparison.Ordinal);
        // With no pairs, the template comes back unchanged.
        return s;
    }

    /// <summary>
    /// Any code not recognized as Russian or Georgian gets English, so the result is never null.
    /// </summary>
    public static RefundText ForLocale(string code)
    {
        // Null becomes an empty string and case is folded, so "RU" and "ru" match alike.
        var c = (code ?? "").ToLowerInvariant();
        // Matching is by prefix: "ru-RU" gives Ru, "ka-GE" gives Ka, and "de-DE", "en" or an empty
        // code give EnLabels. Russian is tested first.
        return c.StartsWith("ru", StringComparison.Ordinal) ? Ru : c.StartsWith("ka", StringComparison.Ordinal) ? Ka : EnLabels;
    }

    /// <summary>The failure text for a shown <see cref="RefundFailure"/>.</summary>
    public string FailureText(RefundFailure f, string limit) => f switch
    {
        RefundFailure.Network => this.FailNetwork,
        RefundFailure.Session => this.FailSession,
        RefundFailure.NotAllowed => this.FailNotAllowed,
        RefundFailure.OverLimit => Fill(this.FailOverLimit, ("amount", limit ?? "—")),
        RefundFailure.AtTill => this.FailAtTill,
        RefundFailure.Nothing => this.FailNothing,
        RefundFailure.NotFound => this.FailNotFound,
        RefundFailure.Unavailable => this.FailUnavailable,
        RefundFailure.Provider => this.FailProvider,
        RefundFailure.OutcomeUnknown => this.FailOutcomeUnknown,
        RefundFailure.InProgress => this.FailInProgress,
        RefundFailure.Reconcile => this.FailReconcile,
        _ => this.FailServer,
    };

    /// <summary>&laquo;No answer: &hellip;&raquo; vs &laquo;Refund: not done: &hellip;&raquo;.</summary>
    public string FailureLine(RefundFailure f, string limit) =>
        ((f is RefundFailure.Network or RefundFailure.OutcomeUnknown) ? this.NoAnswer : this.NotDone) + " — " + this.FailureText(f, limit);

    /// <summary>Reason presets with their localized labels. Codes go on the wire.</summary>
    public IReadOnlyList<(string Code, string Label)> ReasonPresets() =>
    [
        ("complaint", this.ReasonComplaint),
        ("wrong-order", this.ReasonWrongOrder),
        ("late", this.ReasonLate),
    ];

    /// <summary>The status label of a refund entry.</summary>
    public string EntryStatus(RefundEntry e) => !e.Completed
        ? (e.OutcomeUnknown ? this.StatusUnknown : this.StatusPending)
        : this.StatusCompleted;
}
