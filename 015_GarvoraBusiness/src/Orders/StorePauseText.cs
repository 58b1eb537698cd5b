using System.Collections.Generic;

namespace Garvora.Business.Orders;

/// <summary>
/// Bundled UI strings for pausing and resuming the store's orders, in three
/// locales (English, Russian, Georgian). English is the fallback for any key a
/// locale lacks. The locale is the one the employee chose, not the store's own
/// language.
/// </summary>
public sealed class StorePauseText
{
    /// <summary>
    /// The chosen locale's table. A key it lacks is read from En through T, so a partial table
    /// still renders.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    // Public accessors: every string the platform's own screen shows. A consumer
    // builds an equally native surface by reading them; nothing user-visible is
    // hardcoded in any client.
    public string Channel(PauseChannel c) => c switch
    {
        PauseChannel.DineIn => ChDineIn,
        PauseChannel.Pickup => ChPickup,
        PauseChannel.OwnDelivery => ChOwn,
        PauseChannel.Wolt => ChWolt,
        PauseChannel.Glovo => ChGlovo,
        _ => ChYandex,
    };

    /// <summary>
    /// What a refusal MEANS to the person who can finish it. Only the cases the
    /// action screen can lead somewhere: no internet (Retry), a session that
    /// lapsed (sign in), a role that cannot (the owner or a manager), a cloud
    /// that has not the endpoint yet, a server error. Anything else is the one
    /// generic line — the screen never invents a cause it does not know.
    /// </summary>
    public string Failure(PauseFailure f) => f switch
    {
        PauseFailure.Offline => ErrOffline,
        PauseFailure.Session => ErrSession,
        PauseFailure.Forbidden => ErrForbidden,
        PauseFailure.Unavailable => ErrUnavailable,
        PauseFailure.Server => ErrServer,
        _ => ErrRejected,
    };

    /// <summary>The retry button for a refused action: the same act, not the bar's
    /// one tap — a failed pause retried as a resume would not have been retried.</summary>
    public string Action(PauseMode? m) => m switch
    {
        PauseMode.Busy => FailBusy,
        PauseMode.Open => FailResume,
        _ => FailPause,
    };

    /// <summary>
    /// Private, so the only instances are the three static ones below, each wrapping one table.
    /// </summary>
    private StorePauseText(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// Falls back to English per key. A key missing from En as well throws KeyNotFoundException, so
    /// every key read here must exist in En.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v : En[key];

    /// <summary>Exposed for the completeness canary: every locale must carry the
    /// same key set, so a string missing from one language cannot ship in that
    /// language with the English header still showing.</summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Each accessor re-reads the table on every call. The key string must match an En key exactly,
    /// because lookups are ordinal and case-sensitive.
    /// </summary>
    public string Open => T("open");
    public string SheetTitle => T("sheetTitle");
    public string Location => T("location");
    public string PickLocation => T("pickLocation");
    public string ModeClosed => T("modeClosed");
    public string ModeClosedHint => T("modeClosedHint");
    public string ModeBusy => T("modeBusy");
    public string ModeBusyHint => T("modeBusyHint");
    public string BusyExtra => T("busyExtra");
    public string PlusMin => T("plusMin");
    public string Term => T("term");
    public string Minutes => T("minutes");
    public string EndOfDay => T("endOfDay");
    public string Custom => T("custom");
    public string CustomMinutes => T("customMinutes");
    public string Channels => T("channels");
    public string AllChannels => T("allChannels");
    public string ChDineIn => T("chDineIn");
    public string ChPickup => T("chPickup");
    public string ChOwn => T("chOwn");
    public string ChWolt => T("chWolt");
    public string ChGlovo => T("chGlovo");
    public string ChYandex => T("chYandex");
    public string Reason => T("reason");
    public string ReasonHint => T("reasonHint");
    public string ApplyClosed => T("applyClosed");
    public string ApplyBusy => T("applyBusy");
    public string BarClosed => T("barClosed");
    public string BarClosedNoTime => T("barClosedNoTime");
    public string BarBusy => T("barBusy");
    public string BarBusyNoTime => T("barBusyNoTime");
    public string BarChannels => T("barChannels");
    public string Sending => T("sending");
    public string Resume => T("resume");
    public string Change => T("change");
    public string Resumed => T("resumed");
    public string Undo => T("undo");
    public string Failed => T("failed");
    public string FailPause => T("failPause");
    public string FailBusy => T("failBusy");
    public string FailResume => T("failResume");
    public string Retry => T("retry");
    public string Dismiss => T("dismiss");
    public string ErrOffline => T("errOffline");
    public string ErrSession => T("errSession");
    public string ErrForbidden => T("errForbidden");
    public string ErrUnavailable => T("errUnavailable");
    public string ErrServer => T("errServer");
    public string ErrRejected => T("errRejected");

    /// <summary>Substitutes <c>{name}</c> tokens. The token is the only shape
    /// the bundle uses, so this stays a plain replace rather than pulling in a
    /// formatting dependency for one screen.</summary>
    public static string Fill(string template, params (string Key, object? Value)[] pairs)
    {
        // Pairs are applied in order and their values are not escaped, so a value that contains a
        // later token such as {time} is replaced too. A null value becomes empty, and a token with
        // no pair stays literal. For example, Fill("+{min} min", ("min", 15)) gives "+15 min".
        // ToString uses the current culture.
        var s = template;
        foreach (var (key, value) in pairs)
            s = s.Replace("{" + key + "}", value?.ToString() ?? "", StringComparison.Ordinal);
        return s;
    }

    // ── English: the fallback AND the source of the key list ──────────
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["open"] = "Pause / Busy",
        ["sheetTitle"] = "Pause orders",
        ["location"] = "Location",
        ["pickLocation"] = "Choose a location",
        ["modeClosed"] = "Pause",
        ["modeClosedHint"] = "New orders are not accepted on the chosen channels.",
        ["modeBusy"] = "Busy",
        ["modeBusyHint"] = "Orders are accepted, guests see a longer wait.",
        ["busyExtra"] = "Add to preparation time",
        ["plusMin"] = "+{min} min",
        ["term"] = "For how long",
        ["minutes"] = "{min} min",
        ["endOfDay"] = "Until end of day",
        ["custom"] = "Custom",
        ["customMinutes"] = "Minutes (1–1440)",
        ["channels"] = "Channels",
        ["allChannels"] = "All channels",
        ["chDineIn"] = "Dine-in and QR",
        ["chPickup"] = "Pickup",
        ["chOwn"] = "Own delivery",
        ["chWolt"] = "Wolt",
        ["chGlovo"] = "Glovo",
        ["chYandex"] = "Yandex Eda",
        ["reason"] = "Reason (optional)",
        ["reasonHint"] = "For example: oven is broken",
        ["applyClosed"] = "Pause orders",
        ["applyBusy"] = "Turn on «Busy»",
        ["barClosed"] = "Orders paused until {time}",
        ["barClosedNoTime"] = "Orders paused",
        ["barBusy"] = "Busy +{min} min until {time}",
        ["barBusyNoTime"] = "Busy +{min} min",
        ["barChannels"] = "only: {channels}",
        ["sending"] = "sending…",
        ["resume"] = "Resume",
        ["change"] = "Change",
        ["resumed"] = "Orders resumed",
        ["undo"] = "Undo",
        ["failed"] = "{what}: not saved",
        ["failPause"] = "Pause",
        ["failBusy"] = "Busy",
        ["failResume"] = "Resume",
        ["retry"] = "Retry",
        ["dismiss"] = "Close",
        ["errOffline"] = "no internet — check the connection and retry",
        ["errSession"] = "sign-in expired — sign in again",
        ["errForbidden"] = "only the owner or a manager can pause orders",
        ["errUnavailable"] = "this server cannot pause yet",
        ["errServer"] = "server error — retry in a minute",
        ["errRejected"] = "the server rejected the request",
    };

    // ── Russian ────────────────────────────────────────────────────────
    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["open"] = "Пауза / Заняты",
        ["sheetTitle"] = "Пауза приёма заказов",
        ["location"] = "Точка",
        ["pickLocation"] = "Выберите точку",
        ["modeClosed"] = "Пауза",
        ["modeClosedHint"] = "Новые заказы по выбранным каналам не принимаются.",
        ["modeBusy"] = "Заняты",
        ["modeBusyHint"] = "Заказы принимаются, гости видят срок готовки больше.",
        ["busyExtra"] = "Добавить к времени готовки",
        ["plusMin"] = "+{min} мин",
        ["term"] = "На сколько",
        ["minutes"] = "{min} мин",
        ["endOfDay"] = "До конца дня",
        ["custom"] = "Свой срок",
        ["customMinutes"] = "Минут (1–1440)",
        ["channels"] = "Каналы",
        ["allChannels"] = "Все каналы",
        ["chDineIn"] = "Зал и QR",
        ["chPickup"] = "Самовывоз",
        ["chOwn"] = "Своя доставка",
        ["chWolt"] = "Wolt",
        ["chGlovo"] = "Glovo",
        ["chYandex"] = "Яндекс Еда",
        ["reason"] = "Причина (необязательно)",
        ["reasonHint"] = "Например: сломалась печь",
        ["applyClosed"] = "Поставить на паузу",
        ["applyBusy"] = "Включить «Заняты»",
        ["barClosed"] = "Приём на паузе до {time}",
        ["barClosedNoTime"] = "Приём на паузе",
        ["barBusy"] = "Заняты +{min} мин до {time}",
        ["barBusyNoTime"] = "Заняты +{min} мин",
        ["barChannels"] = "только: {channels}",
        ["sending"] = "отправляется…",
        ["resume"] = "Снять",
        ["change"] = "Изменить",
        ["resumed"] = "Приём открыт",
        ["undo"] = "Вернуть",
        ["failed"] = "{what}: не сохранилось",
        ["failPause"] = "Пауза",
        ["failBusy"] = "«Заняты»",
        ["failResume"] = "Снятие паузы",
        ["retry"] = "Повторить",
        ["dismiss"] = "Закрыть",
        ["errOffline"] = "нет интернета — проверьте связь и повторите",
        ["errSession"] = "вход истёк — войдите заново",
        ["errForbidden"] = "ставить паузу могут владелец и управляющий",
        ["errUnavailable"] = "сервер этого облака ещё не умеет паузу",
        ["errServer"] = "ошибка сервера — повторите через минуту",
        ["errRejected"] = "сервер отклонил запрос",
    };

    // ── Georgian ───────────────────────────────────────────────────────
    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["open"] = "პაუზა / დაკავებულია",
        ["sheetTitle"] = "შეკვეთების მიღების პაუზა",
        ["location"] = "ლოკაცია",
        ["pickLocation"] = "აირჩიეთ ლოკაცია",
        ["modeClosed"] = "პაუზა",
        ["modeClosedHint"] = "არჩეულ არხებზე ახალი შეკვეთები არ მიიღება.",
        ["modeBusy"] = "დაკავებულია",
        ["modeBusyHint"] = "შეკვეთები მიიღება, სტუმრები ხედავენ მომზადების გრძელ დროს.",
        ["busyExtra"] = "მომზადების დროს დაემატოს",
        ["plusMin"] = "+{min} წთ",
        ["term"] = "რამდენი ხნით",
        ["minutes"] = "{min} წთ",
        ["endOfDay"] = "დღის ბოლომდე",
        ["custom"] = "საკუთარი ვადა",
        ["customMinutes"] = "წუთი (1–1440)",
        ["channels"] = "არხები",
        ["allChannels"] = "ყველა არხი",
        ["chDineIn"] = "დარბაზი და QR",
        ["chPickup"] = "თვითგატანა",
        ["chOwn"] = "საკუთარი მიწოდება",
        ["chWolt"] = "Wolt",
        ["chGlovo"] = "Glovo",
        ["chYandex"] = "Yandex Eda",
        ["reason"] = "მიზეზი (არასავალდებულო)",
        ["reasonHint"] = "მაგალითად: ღუმელი გაფუჭდა",
        ["applyClosed"] = "პაუზის დაყენება",
        ["applyBusy"] = "«დაკავებულია»-ს ჩართვა",
        ["barClosed"] = "მიღება შეჩერებულია {time}-მდე",
        ["barClosedNoTime"] = "მიღება შეჩერებულია",
        ["barBusy"] = "დაკავებულია +{min} წთ {time}-მდე",
        ["barBusyNoTime"] = "დაკავებულია +{min} წთ",
        ["barChannels"] = "მხოლოდ: {channels}",
        ["sending"] = "იგზავნება…",
        ["resume"] = "მოხსნა",
        ["change"] = "შეცვლა",
        ["resumed"] = "მიღება გახსნილია",
        ["undo"] = "დაბრუნება",
        ["failed"] = "{what}: არ შეინახა",
        ["failPause"] = "პაუზა",
        ["failBusy"] = "«დაკავებულია»",
        ["failResume"] = "პაუზის მოხსნა",
        ["retry"] = "გამეორება",
        ["dismiss"] = "დახურვა",
        ["errOffline"] = "ინტერნეტი არ არის — შეამოწმეთ კავშირი და გაიმეორეთ",
        ["errSession"] = "შესვლის ვადა ამოიწურა — შედით თავიდან",
        ["errForbidden"] = "პაუზის დაყენება შეუძლიათ მფლობელს და მენეჯერს",
        ["errUnavailable"] = "ამ ღრუბლის სერვერს პაუზა ჯერ არ შეუძლია",
        ["errServer"] = "სერვერის შეცდომა — გაიმეორეთ ერთ წუთში",
        ["errRejected"] = "სერვერმა მოთხოვნა უარყო",
    };

    /// <summary>
    /// Wraps En itself, so for English the fallback in T is never taken.
    /// </summary>
    internal static readonly StorePauseText EnLabels = new(En);
    internal static readonly StorePauseText Ru = new(RuTable);
    internal static readonly StorePauseText Ka = new(KaTable);

    /// <summary>
    /// Matches by prefix on the lowercased code, so "ru", "RU" and "ru-RU" all give Russian and
    /// "ka-GE" gives Georgian. Null, empty or any other code gives English.
    /// </summary>
    public static StorePauseText ForLocale(string? code)
    {
        // ToLowerInvariant keeps the match independent of the device's current culture.
        var c = (code ?? "").ToLowerInvariant();
        return c.StartsWith("ru", StringComparison.Ordinal) ? Ru
            : c.StartsWith("ka", StringComparison.Ordinal) ? Ka
            : EnLabels;
    }
}
