/*
 * Holds every user-facing string for the refund-without-receipt flow as init-only properties of an
 * immutable record. The property initializers are the English set. Russian and Georgian sets are
 * built once as static instances that override the properties through object initializers.
 * ForLocale returns one of the three shared instances for a locale string. Problem and Error map
 * validation and failure enums onto the matching message of the instance they are called on, and
 * each falls back to a general message for any value they do not list.
 */
using System;

namespace Garvora.Pos.Money;

/// <summary>
/// Being a record with init-only properties, a caller can derive a tweaked copy with a `with`
/// expression and leave the shared static instances untouched; equality compares every string
/// value.
/// </summary>
public sealed record RefundNoReceiptTexts
{
    /// <summary>
    /// These initializer values are the English texts, because En is constructed with no overrides
    /// and so keeps all of them.
    /// </summary>
    public string Entry { get; init; } = "Refund without receipt";
    public string Title { get; init; } = "Refund without receipt";
    public string Intro { get; init; } =
        "The customer has no receipt: pick the items or enter an amount. The refund receipt goes to the register and the shift.";
    public string SearchLabel { get; init; } = "Find an item or scan a barcode";
    public string SearchPlaceholder { get; init; } = "Name or barcode";
    public string NoMatches { get; init; } = "Nothing found";
    public string AddFree { get; init; } = "Free amount";
    public string FreeLineName { get; init; } = "Refund without receipt";
    public string LineName { get; init; } = "Name";
    public string Qty { get; init; } = "Qty";
    public string Price { get; init; } = "Price";
    public string Remove { get; init; } = "Remove";
    public string Empty { get; init; } = "Add an item or a free amount";
    public string Method { get; init; } = "Refund method";
    public string Cash { get; init; } = "Cash";
    public string Card { get; init; } = "To card";
    public string CardHint { get; init; } = "There is no original payment — refund the money on the terminal manually.";
    public string Restock { get; init; } = "Return items to stock";
    public string RestockHint { get; init; } = "Only stock-tracked products are put back on stock.";
    public string Reason { get; init; } = "Reason (required)";
    public string ReasonPlaceholder { get; init; } = "Why the refund is made without a receipt";
    public string Total { get; init; } = "To refund";
    public string Confirm { get; init; } = "Make refund";
    public string Cancel { get; init; } = "Cancel";
    public string Back { get; init; } = "Back";
    public string SeniorNeeded { get; init; } = "Your role needs a senior’s PIN with the “refund without receipt” right.";
    public string NoLines { get; init; } = "Add at least one item or amount.";
    public string BadQty { get; init; } = "Quantity must be greater than zero.";
    public string BadPrice { get; init; } = "Price must be greater than zero.";
    public string NoReason { get; init; } = "Enter the reason for the refund.";
    public string NoName { get; init; } = "Each line needs a name.";
    public string TooMany { get; init; } = "Too many lines in one refund.";
    public string StationMode { get; init; } = "Refund without receipt needs a cloud sign-in and a connection.";
    public string Offline { get; init; } = "No connection — refund without receipt is not made offline.";
    public string Forbidden { get; init; } = "Your role cannot make refunds without a receipt.";
    public string ApproverNoRights { get; init; } = "The person who approved has no “refund without receipt” right.";
    public string OpConflict { get; init; } = "This refund was already recorded as another document — open the receipts list.";
    public string Failed { get; init; } = "Could not make the refund. Try again.";
    public string RuMarked { get; init; } = "Alcohol and marked goods are refunded only against the original receipt.";
    public string ShiftRequired { get; init; } = "Open a shift to make a refund.";
    public string Done { get; init; } = "Refund without receipt is done";
    /// <summary>
    /// The `{reason}` token is literal text, since the string has no `$` and is not interpolated.
    /// The braces survive into the value, and whoever uses RiskDetail must replace the token
    /// itself.
    /// </summary>
    public string RiskDetail { get; init; } = "without receipt: {reason}";

    /// <summary>
    /// Reads instance properties, so the result follows the locale of the receiver. For example,
    /// Ru.Problem(NoReceiptProblem.BadQty) yields the Russian quantity message. The discard arm
    /// returns NoReason for any value not listed, including integers cast to the enum that match no
    /// named member.
    /// </summary>
    public string Problem(NoReceiptProblem p) => p switch
    {
        NoReceiptProblem.NoLines   => NoLines,
        NoReceiptProblem.TooMany   => TooMany,
        NoReceiptProblem.NoName    => NoName,
        NoReceiptProblem.BadQty    => BadQty,
        NoReceiptProblem.BadPrice  => BadPrice,
        _                          => NoReason
    };

    /// <summary>
    /// Same pattern as Problem, but the discard arm yields the generic Failed message. Any error
    /// value without its own arm, or an unnamed numeric value, shows the "try again" text instead
    /// of a specific one.
    /// </summary>
    public string Error(NoReceiptError e) => e switch
    {
        NoReceiptError.StationMode       => StationMode,
        NoReceiptError.Offline           => Offline,
        NoReceiptError.Forbidden         => Forbidden,
        NoReceiptError.ApproverNoRights  => ApproverNoRights,
        NoReceiptError.OpConflict        => OpConflict,
        NoReceiptError.RuMarked          => RuMarked,
        NoReceiptError.ShiftRequired     => ShiftRequired,
        _                                => Failed
    };

    /// <summary>
    /// One shared English instance for all callers. Its properties can only be set during
    /// initialization, so no caller can change the text another caller sees.
    /// </summary>
    private static readonly RefundNoReceiptTexts En = new();

    /// <summary>
    /// Each property named here replaces the English default. A property left out of this
    /// initializer does not fail; it silently keeps its English text. Any property added to the
    /// record needs an entry here and in Ka to stay translated.
    /// </summary>
    private static readonly RefundNoReceiptTexts Ru = new()
    {
        Entry = "Возврат без чека",
        Title = "Возврат без чека",
        Intro = "У покупателя нет чека: выберите товары или впишите сумму. Чек возврата попадёт в реестр и в смену.",
        SearchLabel = "Найдите позицию или отсканируйте штрихкод",
        SearchPlaceholder = "Название или штрихкод",
        NoMatches = "Ничего не найдено",
        AddFree = "Свободная сумма",
        FreeLineName = "Возврат без чека",
        LineName = "Название",
        Qty = "Кол-во",
        Price = "Цена",
        Remove = "Убрать",
        Empty = "Добавьте позицию или свободную сумму",
        Method = "Способ возврата",
        Cash = "Наличными",
        Card = "На карту",
        CardHint = "Исходной оплаты нет — верните деньги на терминале вручную.",
        Restock = "Вернуть товары на склад",
        RestockHint = "На склад вернутся только товары складского учёта.",
        Reason = "Причина (обязательно)",
        ReasonPlaceholder = "Почему возврат без чека",
        Total = "К возврату",
        Confirm = "Оформить возврат",
        Cancel = "Отмена",
        Back = "Назад",
        SeniorNeeded = "Вашей должности нужен PIN старшего с правом «возврат без чека».",
        NoLines = "Добавьте хотя бы одну позицию или сумму.",
        BadQty = "Количество должно быть больше нуля.",
        BadPrice = "Цена должна быть больше нуля.",
        NoReason = "Укажите причину возврата.",
        NoName = "У каждой строки должно быть название.",
        TooMany = "Слишком много строк в одном возврате.",
        StationMode = "Возврат без чека — только со входом в облако и при связи.",
        Offline = "Нет связи — возврат без чека офлайн не проводится.",
        Forbidden = "Вашей должности возврат без чека недоступен.",
        ApproverNoRights = "У подтвердившего нет права «возврат без чека».",
        OpConflict = "Этот возврат уже записан другим документом — откройте список чеков.",
        Failed = "Не удалось оформить возврат. Попробуйте ещё раз.",
        RuMarked = "Алкоголь и маркированный товар возвращаются только по исходному чеку.",
        ShiftRequired = "Откройте смену, чтобы оформить возврат.",
        Done = "Возврат без чека оформлен",
        RiskDetail = "без чека: {reason}"
    };

    /// <summary>
    /// Georgian set, built the same way as Ru and subject to the same rule: any property not
    /// assigned here falls back to its English default.
    /// </summary>
    private static readonly RefundNoReceiptTexts Ka = new()
    {
        Entry = "დაბრუნება ჩეკის გარეშე",
        Title = "დაბრუნება ჩეკის გარეშე",
        Intro = "მყიდველს ჩეკი არ აქვს: აირჩიეთ საქონელი ან ჩაწერეთ თანხა. დაბრუნების ჩეკი მოხვდება რეესტრსა და ცვლაში.",
        SearchLabel = "მოძებნეთ პოზიცია ან დაასკანერეთ შტრიხკოდი",
        SearchPlaceholder = "დასახელება ან შტრიხკოდი",
        NoMatches = "არაფერი მოიძებნა",
        AddFree = "თავისუფალი თანხა",
        FreeLineName = "დაბრუნება ჩეკის გარეშე",
        LineName = "დასახელება",
        Qty = "რაოდ.",
        Price = "ფასი",
        Remove = "წაშლა",
        Empty = "დაამატეთ პოზიცია ან თავისუფალი თანხა",
        Method = "დაბრუნების ხერხი",
        Cash = "ნაღდით",
        Card = "ბარათზე",
        CardHint = "თავდაპირველი გადახდა არ არის — თანხა ტერმინალზე ხელით დააბრუნეთ.",
        Restock = "საქონლის საწყობში დაბრუნება",
        RestockHint = "საწყობში დაბრუნდება მხოლოდ საწყობის აღრიცხვის საქონელი.",
        Reason = "მიზეზი (სავალდებულო)",
        ReasonPlaceholder = "რატომ ხდება დაბრუნება ჩეკის გარეშე",
        Total = "დასაბრუნებელი",
        Confirm = "დაბრუნების გაფორმება",
        Cancel = "გაუქმება",
        Back = "უკან",
        SeniorNeeded = "თქვენს თანამდებობას სჭირდება უფროსის PIN უფლებით „დაბრუნება ჩეკის გარეშე“.",
        NoLines = "დაამატეთ ერთი პოზიცია ან თანხა მაინც.",
        BadQty = "რაოდენობა ნულზე მეტი უნდა იყოს.",
        BadPrice = "ფასი ნულზე მეტი უნდა იყოს.",
        NoReason = "მიუთითეთ დაბრუნების მიზეზი.",
        NoName = "ყველა სტრიქონს დასახელება უნდა ჰქონდეს.",
        TooMany = "ერთ დაბრუნებაში ძალიან ბევრი სტრიქონია.",
        StationMode = "დაბრუნება ჩეკის გარეშე — მხოლოდ ღრუბელში შესვლით და კავშირით.",
        Offline = "კავშირი არ არის — ჩეკის გარეშე დაბრუნება ოფლაინ არ ხდება.",
        Forbidden = "თქვენს თანამდებობას ჩეკის გარეშე დაბრუნება არ შეუძლია.",
        ApproverNoRights = "დამდასტურებელს არ აქვს უფლება „დაბრუნება ჩეკის გარეშე“.",
        OpConflict = "ეს დაბრუნება უკვე ჩაწერილია სხვა დოკუმენტად — გახსენით ჩეკების სია.",
        Failed = "დაბრუნების გაფორმება ვერ მოხერხდა. სცადეთ თავიდან.",
        RuMarked = "ალკოჰოლი და მარკირებული საქონელი ბრუნდება მხოლოდ თავდაპირველი ჩეკით.",
        ShiftRequired = "დაბრუნების გასაფორმებლად გახსენით ცვლა.",
        Done = "დაბრუნება ჩეკის გარეშე გაფორმდა",
        RiskDetail = "ჩეკის გარეშე: {reason}"
    };

    /// <summary>
    /// Picks the instance by prefix on a normalized code. For example, null becomes "" and gets En.
    /// "ru-RU" becomes "ru-ru" and gets Ru. " KA_GE " becomes "ka_ge" and gets Ka. "ge" gets Ka,
    /// but "ge-GE" matches no test and gets En.
    /// </summary>
    public static RefundNoReceiptTexts ForLocale(string? locale)
    {
        // Trimming and invariant lowering make case and surrounding whitespace irrelevant. The
        // invariant culture also keeps lowering independent of the machine's current culture, so
        // the same input always maps to the same instance.
        var code = (locale ?? "").Trim().ToLowerInvariant();
        // Ordinal comparison matches raw characters with no culture rules. Any code that begins
        // with "ru", with or without a region suffix, selects Russian.
        if (code.StartsWith("ru", StringComparison.Ordinal))
            return Ru;
        // "ka" is a prefix test, while "ge" must match exactly, so only the bare two-letter "ge"
        // is accepted in that form.
        if (code.StartsWith("ka", StringComparison.Ordinal) || code == "ge")
            return Ka;
        // Everything unmatched lands here, including null, empty and whitespace-only input, and
        // unrecognized languages.
        return En;
    }
}
