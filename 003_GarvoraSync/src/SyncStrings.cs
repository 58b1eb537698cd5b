/*
 * Holds one locale's clerk-facing sync texts, whose {n}, {order} and {time} placeholders are
 * filled by ordinal Replace. NotSentLabel derives a short label from the Failed template. For
 * picks Ka, Ru or En from a locale tag, and for other languages it can consult a caller-supplied
 * lookup before defaulting to English. CopyFrom and LoadFailed have English defaults, so a locale
 * that leaves them out shows English text.
 */
using System.Globalization;
using Garvora.Core.Models;

namespace Garvora.Sync;

/// <summary>Decision-based user-facing strings. The platform shell translates by relaying to this object.</summary>
public sealed record SyncStrings
{
    public required string PaymentUncertain { get; init; }
    public required string JournalWriteFailed { get; init; }
    public required string CheckingPayment { get; init; }
    public required string Failed { get; init; }
    public required string Acknowledge { get; init; }
    public required string Discard { get; init; }
    public required string DiscardConfirm { get; init; }
    public required string Keep { get; init; }
    public required string EditPending { get; init; }
    public required string Waiting { get; init; }
    public required string Saved { get; init; }
    public required string CancelSend { get; init; }
    public required string SendCancelled { get; init; }
    public required string QueueTitle { get; init; }
    public required string AuthRequired { get; init; }
    public string CopyFrom { get; init; } = "Offline · data as of {time}";
    public string LoadFailed { get; init; } = "Couldn't load: no connection and no saved copy on this device";

    /// <summary>
    /// Example: a time of 14:05 turns the English default into "Offline · data as of 14:05".
    /// </summary>
    public string CopyFromLabel(string time) => CopyFrom.Replace("{time}", time, StringComparison.Ordinal);

    /// <summary>The short label that takes the place of the failure detail.</summary>
    public string NotSentLabel
    {
        get
        {
            // Example with the English Failed: {n} is found, and the text before it, trimmed of
            // spaces, ASCII or full-width colons and non-breaking spaces, gives "Not sent".
            int ph = Failed.IndexOf("{n}", StringComparison.Ordinal);
            // A template without {n} is used whole.
            if (ph < 0) return Failed;
            string pre = Failed[..ph].Trim(' ', ':', '：', '\u00A0');
            // When {n} opens the template the prefix is empty, so the label is the filled template
            // up to its first " · " separator; for example "{n} failed · tap" gives "1 failed".
            return pre.Length > 0 ? pre : Count(Failed, 1).Split(" · ")[0];
        }
    }

    /// <summary>
    /// Uses invariant digits whatever the current culture is.
    /// </summary>
    public string Count(string template, int n) => template.Replace("{n}", n.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// En sets only the required members, so its CopyFrom and LoadFailed come from the defaults.
    /// </summary>
    public static readonly SyncStrings En = new() {
        PaymentUncertain = "The previous payment for this order is still being checked — do not charge again",
        JournalWriteFailed = "Not saved on the device — try again",
        CheckingPayment = "Checking payment: {n} · do not charge again",
        Failed = "Not sent: {n} · tap to see why",
        Acknowledge = "Got it",
        Discard = "Remove",
        DiscardConfirm = "Record {order} could not be read. It may be the only trace of this sale on the device. Remove it?",
        Keep = "Keep",
        EditPending = "Change is waiting for connection — not confirmed yet",
        Waiting = "Waiting for connection: {n}",
        Saved = "Saved",
        CancelSend = "Cancel sending",
        SendCancelled = "Change cancelled — not sent",
        QueueTitle = "Not yet confirmed by the server",
        AuthRequired = "Sign in again to send changes",
    };

    /// <summary>
    /// Ru and Ka override CopyFrom and LoadFailed with their own text.
    /// </summary>
    public static readonly SyncStrings Ru = new() {
        PaymentUncertain = "Прежняя оплата этого заказа ещё проверяется — повторно не проводите",
        JournalWriteFailed = "Не сохранено на устройстве — повторите",
        CheckingPayment = "Проверяем оплату: {n} · повторно не проводите",
        Failed = "Не отправлено: {n} · нажмите, чтобы увидеть причину",
        Acknowledge = "Понятно",
        Discard = "Удалить",
        DiscardConfirm = "Запись {order} не читается. Возможно, это единственный след продажи на устройстве. Удалить?",
        Keep = "Оставить",
        EditPending = "Правка ждёт связи — ещё не подтверждена",
        Waiting = "Ждёт связи: {n}",
        Saved = "Сохранено",
        CancelSend = "Отменить отправку",
        SendCancelled = "Правка отменена — не отправлена",
        QueueTitle = "Ещё не подтверждено сервером",
        AuthRequired = "Войдите снова, чтобы отправить изменения",
        CopyFrom = "Нет связи · данные на {time}",
        LoadFailed = "Не удалось загрузить: нет связи и сохранённой копии на устройстве",
    };

    public static readonly SyncStrings Ka = new() {
        PaymentUncertain = "ამ შეკვეთის წინა გადახდა ჯერ კიდევ მოწმდება — ხელახლა ნუ გაატარებთ",
        JournalWriteFailed = "მოწყობილობაზე არ შეინახა — სცადეთ ხელახლა",
        CheckingPayment = "გადახდა მოწმდება: {n} · ხელახლა ნუ გაატარებთ",
        Failed = "არ გაიგზავნა: {n} · შეეხეთ მიზეზის სანახავად",
        Acknowledge = "გასაგებია",
        Discard = "წაშლა",
        DiscardConfirm = "ჩანაწერი {order} ვერ იკითხება. შესაძლოა ეს გაყიდვის ერთადერთი კვალია მოწყობილობაზე. წავშალოთ?",
        Keep = "დატოვება",
        EditPending = "ცვლილება კავშირს ელოდება — ჯერ არ დადასტურებულა",
        Waiting = "კავშირს ელოდება: {n}",
        Saved = "შენახულია",
        CancelSend = "გაგზავნის გაუქმება",
        SendCancelled = "ცვლილება გაუქმდა — არ გაიგზავნა",
        QueueTitle = "სერვერს ჯერ არ დაუდასტურებია",
        AuthRequired = "ცვლილებების გასაგზავნად ხელახლა შედით",
        CopyFrom = "კავშირი არ არის · მონაცემები {time}-ის მდგომარეობით",
        LoadFailed = "ვერ ჩაიტვირთა: კავშირი არ არის და მოწყობილობაზე შენახული ასლიც არ არის",
    };

    public static SyncStrings For(string locale, Func<string, SyncStrings?>? extra = null)
    {
        string key = locale.ToLowerInvariant();
        // Example: "ru-RU" lowercases to "ru-ru" and splits on "-" or "_" to "ru"; "ka_GE" gives
        // "ka".
        string lang = key.Split('-', '_')[0];
        // The bare tag "ge" is also accepted for Ka.
        if (key == "ge" || lang == "ka") return Ka;
        if (lang == "ru") return Ru;
        if (lang == "en") return En;
        // The lookup is tried with the full key first and then the language part. If both return
        // null, or no lookup is given, English is used. Example: "fr-ca" tries "fr-ca", then "fr".
        return extra?.Invoke(key) ?? extra?.Invoke(lang) ?? En;
    }
}
