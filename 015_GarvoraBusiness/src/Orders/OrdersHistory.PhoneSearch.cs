using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Business.Orders;

/// <summary>
/// The app-side interpretation of a server-side phone search. The search is
/// OFFERED only where it can succeed, and its match is <b>exact on the full
/// normalized phone</b>.
///
/// Everything here is PURE: the outcomes (found · unsupported · invalid phone ·
/// failed), the query a search is sent with, reading the server's
/// <c>phoneSearch</c> telemetry and its <i>partial</i> flag, combining page 1 +
/// "search further back". The dialog only renders one of them — it never
/// re-derives it — so the resolution is testable without a window.
/// </summary>
public abstract record PhoneSearchOutcome
{
    /// <summary>
    /// Rows found. <see cref="Partial"/> is the server's own flag: MORE MATCHES
    /// may exist beyond what is shown.
    /// </summary>
    public sealed record Found(IReadOnlyList<HistoryRow> Rows, string? NextCursor, bool Partial) : PhoneSearchOutcome;
    /// <summary>Honest refusal: a field/param this build does not know, or the old server that has no phone search — key OFF.</summary>
    public sealed record Unsupported(string Reason) : PhoneSearchOutcome;
    /// <summary>The server rejected the phone as invalid.</summary>
    public sealed record InvalidPhone() : PhoneSearchOutcome;
    /// <summary>
    /// This carries a transport or server failure already reduced to a HistoryFailure. It never
    /// holds rows.
    /// </summary>
    public sealed record Failed(HistoryFailure Failure) : PhoneSearchOutcome;
}

/// <summary>
/// Holds the pure rules of the phone search plus the shared per-scope support memory. Every method
/// except RunAsync works without I/O.
/// </summary>
public static class OrdersPhoneSearch
{
    /// <summary>The server does not implement the phone-search request fields.</summary>
    public const string ReasonOldServer = "old_server";
    /// <summary>How long a learned "old server" verdict is trusted (then re-asked).</summary>
    public const long UnsupportedTtlMs = 30 * 60 * 1000;

    /// <summary>The query looks like a phone (or part of one, being typed). This only
    /// decides whether to VALIDATE, not whether to offer search. Offering is
    /// <see cref="Offer"/>'s job.</summary>
    public static bool IsPhoneQuery(string? raw) => OrdersHistoryCodec.LooksLikePhone(raw);

    /// <summary>The normalized key a valid phone query is sent as: an <b>optional
    /// leading <c>+</c></b> followed by <b>digits only</b>. <c>null</c> when the
    /// raw text cannot be a valid, in-range phone — the app must NOT quote then
    /// (reject, never guess).</summary>
    public static string? Normalize(string? raw)
    {
        if (!IsPhoneQuery(raw)) return null;
        // The ! relies on any query that passed IsPhoneQuery being non-null.
        var s = raw!.Trim();
        // char.IsDigit also accepts non-ASCII Unicode decimal digits, and they are kept unchanged
        // in the key.
        var digits = new string(s.Where(char.IsDigit).ToArray());
        // Only digits count toward the 5..17 range; spaces, dashes and brackets do not. For
        // example, "+7 (999) 123-45-67" has 11 digits and becomes "+79991234567". "12-34" has 4
        // digits and yields null.
        if (digits.Length is < 5 or > 17) return null;
        // The "+" is kept only when it leads the trimmed text. A "+" anywhere else is dropped with
        // the other non-digits.
        return s.StartsWith('+') ? "+" + digits : digits;
    }

    /// <summary>The query this search is sent with: the caller's query with the
    /// normalized phone set. The caller has already normalized and validated the phone.</summary>
    public static HistoryQuery Query(HistoryQuery b, string phone) =>
        b with { Phone = phone };

    /// <summary>Interpret a search page by reading the server's <c>phoneSearch</c>
    /// telemetry. <paramref name="page"/> is the FULL <see cref="HistoryPage"/> — the
    /// outcome lives on <c>Page.PhoneSearch</c>. A null state (an unknown/old server)
    /// is the HONEST old-server refusal, so the app never secretly falls back to a
    /// different match.</summary>
    public static PhoneSearchOutcome Interpret(HistoryPage page)
    {
        var s = page.PhoneSearch;
        // A missing phoneSearch state is read as an old server, and SupportMemory then switches
        // the affordance off until the TTL lapses.
        if (s is null) return new PhoneSearchOutcome.Unsupported(ReasonOldServer);
        // The server's own reason is kept when it gives one; "not_applied" stands in only when it
        // gives none.
        if (!s.Applied) return new PhoneSearchOutcome.Unsupported(s.Reason ?? "not_applied");
        // Applied ⇒ the server has searched; it may still mark the page PARTIAL.
        return new PhoneSearchOutcome.Found(page.Rows, page.NextCursor, page.Partial);
    }

    /// <summary>Interpret a search transport failure. Every honest refusal is still
    /// an HTTP 400 and must NEVER look like a generic failure.</summary>
    public static PhoneSearchOutcome InterpretFailure(Exception e) => e switch
    {
        HistoryException { Status: 400, Code: "invalid_phone" } => new PhoneSearchOutcome.InvalidPhone(),
        HistoryException { Status: 400, Code: "unknown_field" or "unknown_param" or "invalid_mode" } h
            => new PhoneSearchOutcome.Unsupported(h.Code!),
        _ => new PhoneSearchOutcome.Failed(OrdersHistoryCodec.FailureOf(e)),
    };

    /// <summary>Load one search page through the history source. A transport failure
    /// of a search never shows mislabeled rows: it surfaces as a text state.</summary>
    public static async Task<PhoneSearchOutcome> RunAsync(
        IOrdersHistorySource repo, HistoryQuery b, string phone, HistoryWindow w,
        string? cursor, CancellationToken ct = default)
    {
        OrdersHistoryRepository.Loaded l;
        try { l = await repo.LoadAsync(Query(b, phone), w, cursor, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return InterpretFailure(e); }
        // Any cached answer counts as offline, even one with rows, so search results only ever
        // come from a live server response.
        if (l.CachedAtMs.HasValue)
        {
            // A device cache can never answer a search: treated as offline.
            return new PhoneSearchOutcome.Failed(HistoryFailure.Offline);
        }
        return Interpret(l.Page);
    }

    /// <summary>Accumulate page 1 + "search further back" into ONE result through
    /// <see cref="OrdersHistoryCodec.Merge"/>; the cursor is the NEW page's
    /// <c>nextCursor</c>; <c>partial</c> is the new page's flag.</summary>
    public static PhoneSearchOutcome.Found Merge(
        PhoneSearchOutcome.Found prev, PhoneSearchOutcome.Found next) =>
        new(OrdersHistoryCodec.Merge(prev.Rows, next.Rows), next.NextCursor, next.Partial);

    /// <summary>
    /// A page with no cursor can still be incomplete when the server marked it partial. Both
    /// conditions must hold.
    /// </summary>
    public static bool Complete(PhoneSearchOutcome.Found f) => f.NextCursor is null && !f.Partial;

    /// <summary>Whether the search affordance is offered at all. Any valid-looking
    /// phone gets a server search — the server decides found / not-found. Only a
    /// KNOWN unsupported verdict (<see cref="SupportMemory"/>) switches the
    /// affordance OFF; an UNKNOWN answer keeps it on.</summary>
    public static bool Offer(string? raw, PhoneSearchSupport support) =>
        IsPhoneQuery(raw) && support != PhoneSearchSupport.Unsupported;

    /// <summary>What this device has learned about the connected server's phone
    /// search for a scope:
    /// <list type="bullet">
    /// <item>a found page or an <c>invalid_phone</c> answer is "supported";</item>
    /// <item>an unsupported outcome (no search state, or a refused field/param/mode)
    /// is "unsupported" until a TTL expires, then re-asked;</item>
    /// <item>nothing learned yet, or a failed search, stays unknown.</item>
    /// </list>
    /// <see cref="Support"/> is the session-lifetime instance.</summary>
    public static readonly OrdersPhoneSearch.SupportMemory Support = new();

    /// <summary>
    /// This class is guarded by a single lock, so Get and Learn may be called from different
    /// threads. Only "unsupported" verdicts expire; "supported" is kept until replaced.
    /// </summary>
    public sealed class SupportMemory
    {
        // One entry per scope: the verdict and when it was learned.
        private readonly Func<long> _clock;
        /// <summary>
        /// Scope keys use the default string comparer, which is ordinal and case-sensitive. "A" and
        /// "a" are two separate scopes.
        /// </summary>
        private readonly Dictionary<string, (PhoneSearchSupport V, long At)> _map = [];
        private readonly System.Threading.Lock _lock = new();

        /// <summary>
        /// The clock returns Unix milliseconds in UTC, and an injected clock must use the same unit
        /// because UnsupportedTtlMs is compared against it.
        /// </summary>
        public SupportMemory(Func<long>? clock = null) =>
            _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        public PhoneSearchSupport Get(string key)
        {
            lock (_lock)
            {
                // A scope that has never been learned reads as Unknown, and Offer keeps the
                // affordance on for it.
                if (!_map.TryGetValue(key, out var s)) return PhoneSearchSupport.Unknown;
                // A remembered "unsupported" is re-asked once the TTL lapses (upgrades).
                if (s.V == PhoneSearchSupport.Unsupported && _clock() - s.At > UnsupportedTtlMs)
                {
                    // The comparison is strict. If learned at 1,000,000 ms, Get at 2,800,000 ms
                    // (exactly 1,800,000 later) still returns Unsupported, and 2,800,001 ms
                    // returns Unknown. The expired entry is removed so it is not checked again.
                    _ = _map.Remove(key);
                    return PhoneSearchSupport.Unknown;
                }
                return s.V;
            }
        }

        /// <summary>Learn a verdict for a scope: a found page or an invalid-phone answer
        /// means the server supports the search; an unsupported outcome is remembered as
        /// unsupported until the TTL. A failure teaches nothing.</summary>
        public void Learn(string key, PhoneSearchOutcome outcome)
        {
            lock (_lock)
            {
                // A Failed outcome matches no case. It leaves any earlier verdict and its
                // timestamp untouched.
                switch (outcome)
                {
                    case PhoneSearchOutcome.Found:
                    // An invalid_phone answer proves the server parsed the phone field, so it
                    // counts as support just like a found page.
                    case PhoneSearchOutcome.InvalidPhone:
                        // A new verdict always overwrites the old one and restarts its timestamp.
                        // A later Unsupported therefore replaces Supported.
                        _map[key] = (PhoneSearchSupport.Supported, _clock());
                        break;
                    case PhoneSearchOutcome.Unsupported:
                        _map[key] = (PhoneSearchSupport.Unsupported, _clock());
                        break;
                }
            }
        }
    }
}

/// <summary>UI text for the history window, by culture. A key missing from a
/// culture's table falls back to the English one. <c>{key}</c> placeholders in
/// format strings are filled with <see cref="Fill"/>.</summary>
public sealed class OrdersHistoryText
{
    private readonly IReadOnlyDictionary<string, string> _t;
    private OrdersHistoryText(IReadOnlyDictionary<string, string> t) => _t = t;
    /// <summary>
    /// A key missing from the culture's table is read from En. A key missing from En too throws
    /// KeyNotFoundException.
    /// </summary>
    private string T(string key) =>
        _t.TryGetValue(key, out var v) ? v : En[key];
    /// <summary>The raw key → string table.</summary>
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>{key} placeholders in a format string, filled from (key, value) pairs.</summary>
    public static string Fill(string template, params (string Key, object? Value)[] pairs)
    {
        var s = template;
        // Pairs are applied in order, so a value that itself contains "{k}" can be replaced by a
        // later pair with key k. Placeholders without a pair stay as written.
        foreach (var (key, value) in pairs)
            s = s.Replace("{" + key + "}", value?.ToString() ?? "", StringComparison.Ordinal);
        return s;
    }

    public static OrdersHistoryText ForLocale(string code)
    {
        // A null code is treated as empty and falls through to English.
        var c = (code ?? "").ToLowerInvariant();
        // The match is by prefix, so "ru-RU" picks Russian and "ka-GE" picks Georgian. Any other
        // code, including an empty one, picks English.
        return c.StartsWith("ru", StringComparison.Ordinal) ? Ru
             : c.StartsWith("ka", StringComparison.Ordinal) ? Ka : EnLabels;
    }

    public string Open => T("open");
    public string Title => T("title");
    public string Close => T("close");
    public string Refresh => T("refresh");
    public string RangeToday => T("rangeToday");
    public string RangeYesterday => T("rangeYesterday");
    public string Range7 => T("range7");
    public string Range30 => T("range30");
    public string Range90 => T("range90");
    public string AllLocations => T("allLocations");
    public string StatusAll => T("statusAll");
    public string StatusDone => T("statusDone");
    public string StatusCancelled => T("statusCancelled");
    public string SearchHint => T("searchHint");
    public string SearchScope => T("searchScope");
    public string Found => T("found");
    public string NothingFound => T("nothingFound");
    public string More => T("more");
    public string SearchMore => T("searchMore");
    public string Empty => T("empty");
    public string EndOfPeriod => T("endOfPeriod");
    public string Total => T("total");
    public string TotalNote => T("totalNote");
    public string TotalPending => T("totalPending");
    public string Stale => T("stale");
    public string FailOffline => T("failOffline");
    public string FailSession => T("failSession");
    public string FailForbidden => T("failForbidden");
    public string FailUnavailable => T("failUnavailable");
    public string FailServer => T("failServer");
    public string FailRejected => T("failRejected");
    public string IndexMissing => T("indexMissing");
    public string Retry => T("retry");
    public string Items => T("items");
    public string Today => T("today");
    public string Yesterday => T("yesterday");
    public string ReadOnly => T("readOnly");

    /// <summary>
    /// Any range not listed here, including D90 and undefined values, shows the 90-day label.
    /// </summary>
    public string Range(HistoryRange r) => r switch
    {
        HistoryRange.Today => RangeToday,
        HistoryRange.Yesterday => RangeYesterday,
        HistoryRange.D7 => Range7,
        HistoryRange.D30 => Range30,
        _ => Range90,
    };

    /// <summary>
    /// Any group other than Done or Cancelled shows "All".
    /// </summary>
    public string Status(HistoryStatusGroup g) => g switch
    {
        HistoryStatusGroup.Done => StatusDone,
        HistoryStatusGroup.Cancelled => StatusCancelled,
        _ => StatusAll,
    };

    /// <summary>
    /// Any failure not listed here shows the generic "not accepted" text.
    /// </summary>
    public string Failure(HistoryFailure f) => f switch
    {
        HistoryFailure.Offline => FailOffline,
        HistoryFailure.Session => FailSession,
        HistoryFailure.Forbidden => FailForbidden,
        HistoryFailure.Unavailable => FailUnavailable,
        HistoryFailure.Server => FailServer,
        _ => FailRejected,
    };

    /// <summary>
    /// En is the fallback for every culture, so any key added to another table or read by a
    /// property must also be added here.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["open"] = "History",
        ["title"] = "Order history",
        ["close"] = "Close",
        ["refresh"] = "Refresh",
        ["rangeToday"] = "Today",
        ["rangeYesterday"] = "Yesterday",
        ["range7"] = "7 days",
        ["range30"] = "30 days",
        ["range90"] = "90 days",
        ["allLocations"] = "All locations",
        ["statusAll"] = "All",
        ["statusDone"] = "Completed",
        ["statusCancelled"] = "Cancelled",
        ["searchHint"] = "Order number",
        ["searchScope"] = "Searching the {n} loaded orders",
        ["found"] = "Found {n} of {m} loaded",
        ["nothingFound"] = "No order with this number among the {n} loaded",
        ["more"] = "Load more",
        ["searchMore"] = "Search further back",
        ["empty"] = "No orders in this period",
        ["endOfPeriod"] = "That's every order in the period",
        ["total"] = "Total: {n} orders · {sum}",
        ["totalNote"] = "excluding cancelled",
        ["totalPending"] = "The total appears once every order in the period is loaded",
        ["stale"] = "No connection — showing the list saved at {time}",
        ["failOffline"] = "No connection",
        ["failSession"] = "Session expired — sign in again",
        ["failForbidden"] = "You don't have access to orders of this location",
        ["failUnavailable"] = "Order history is unavailable right now",
        ["failServer"] = "The server didn't respond — try again",
        ["failRejected"] = "The request was not accepted",
        ["indexMissing"] = "Order history isn't available on this server yet",
        ["retry"] = "Retry",
        ["items"] = "Items: {n}",
        ["today"] = "Today",
        ["yesterday"] = "Yesterday",
        ["readOnly"] = "Closed order — view only",
    };

    private static readonly IReadOnlyDictionary<string, string> RuTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["open"] = "История",
        ["title"] = "История заказов",
        ["close"] = "Закрыть",
        ["refresh"] = "Обновить",
        ["rangeToday"] = "Сегодня",
        ["rangeYesterday"] = "Вчера",
        ["range7"] = "7 дней",
        ["range30"] = "30 дней",
        ["range90"] = "90 дней",
        ["allLocations"] = "Все точки",
        ["statusAll"] = "Все",
        ["statusDone"] = "Завершённые",
        ["statusCancelled"] = "Отменённые",
        ["searchHint"] = "Номер заказа",
        ["searchScope"] = "Ищем среди {n} загруженных заказов",
        ["found"] = "Найдено {n} из {m} загруженных",
        ["nothingFound"] = "Среди {n} загруженных заказа с таким номером нет",
        ["more"] = "Загрузить ещё",
        ["searchMore"] = "Искать дальше",
        ["empty"] = "За этот период заказов нет",
        ["endOfPeriod"] = "Это все заказы за период",
        ["total"] = "Итого: {n} заказов · {sum}",
        ["totalNote"] = "без отменённых",
        ["totalPending"] = "Итог появится, когда загрузятся все заказы периода",
        ["stale"] = "Нет сети — показан список, сохранённый в {time}",
        ["failOffline"] = "Нет сети",
        ["failSession"] = "Сессия истекла — войдите заново",
        ["failForbidden"] = "Нет доступа к заказам этой точки",
        ["failUnavailable"] = "История заказов сейчас недоступна",
        ["failServer"] = "Сервер не ответил — повторите",
        ["failRejected"] = "Запрос не принят",
        ["indexMissing"] = "История заказов на этом сервере ещё не собрана",
        ["retry"] = "Повторить",
        ["items"] = "{n} поз.",
        ["today"] = "Сегодня",
        ["yesterday"] = "Вчера",
        ["readOnly"] = "Заказ закрыт — только просмотр",
    };

    private static readonly IReadOnlyDictionary<string, string> KaTable = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["open"] = "ისტორია",
        ["title"] = "შეკვეთების ისტორია",
        ["close"] = "დახურვა",
        ["refresh"] = "განახლება",
        ["rangeToday"] = "დღეს",
        ["rangeYesterday"] = "გუშინ",
        ["range7"] = "7 დღე",
        ["range30"] = "30 დღე",
        ["range90"] = "90 დღე",
        ["allLocations"] = "ყველა ობიექტი",
        ["statusAll"] = "ყველა",
        ["statusDone"] = "დასრულებული",
        ["statusCancelled"] = "გაუქმებული",
        ["searchHint"] = "შეკვეთის ნომერი",
        ["searchScope"] = "ვეძებთ ჩატვირთულ {n} შეკვეთაში",
        ["found"] = "ნაპოვნია {n} ჩატვირთული {m}-დან",
        ["nothingFound"] = "ჩატვირთულ {n} შეკვეთაში ამ ნომრით შეკვეთა არ არის",
        ["more"] = "მეტის ჩატვირთვა",
        ["searchMore"] = "ძებნის გაგრძელება",
        ["empty"] = "ამ პერიოდში შეკვეთები არ არის",
        ["endOfPeriod"] = "ეს პერიოდის ყველა შეკვეთაა",
        ["total"] = "სულ: {n} შეკვეთა · {sum}",
        ["totalNote"] = "გაუქმებულის გარეშე",
        ["totalPending"] = "ჯამი გამოჩნდება, როცა პერიოდის ყველა შეკვეთა ჩაიტვირთება",
        ["stale"] = "კავშირი არ არის — ნაჩვენებია {time}-ზე შენახული სია",
        ["failOffline"] = "კავშირი არ არის",
        ["failSession"] = "სესია ამოიწურა — შედით ხელახლა",
        ["failForbidden"] = "ამ ობიექტის შეკვეთებზე წვდომა არ გაქვთ",
        ["failUnavailable"] = "შეკვეთების ისტორია ახლა მიუწვდომელია",
        ["failServer"] = "სერვერმა არ უპასუხა — სცადეთ ხელახლა",
        ["failRejected"] = "მოთხოვნა არ იქნა მიღებული",
        ["indexMissing"] = "ამ სერვერზე შეკვეთების ისტორია ჯერ არ არის შეგროვებული",
        ["retry"] = "ხელახლა",
        ["items"] = "{n} პოზ.",
        ["today"] = "დღეს",
        ["yesterday"] = "გუშინ",
        ["readOnly"] = "შეკვეთა დახურულია — მხოლოდ ნახვა",
    };

    /// <summary>
    /// These must stay below the tables. Static fields initialize in textual order, so moving them
    /// up would build the instances with null tables.
    /// </summary>
    internal static readonly OrdersHistoryText EnLabels = new(En);
    internal static readonly OrdersHistoryText Ru = new(RuTable);
    internal static readonly OrdersHistoryText Ka = new(KaTable);
}
