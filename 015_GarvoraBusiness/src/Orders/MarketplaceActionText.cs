/*
 * Supplies the localized text for acting on delivery-platform orders, plus the wire codes for
 * order-history queries. Three string tables (EN, RU, KA) share one key set. ForLocale picks a
 * shared instance backed by one table, and each of its properties looks up a key, falling back to
 * the English table. Templates containing `{name}` tokens are filled by Fill. Flash, ActionLabel,
 * FailureText and FailureLine turn action and failure enum values into finished text. HistoryWire
 * maps history range and status enums to wire strings, day counts and status codes, and
 * HistoryQuery combines them into a cache key.
 */
namespace Garvora.Business.Orders;
// Delivery-platform action sheet + outcome copy in EN, RU and KA.
// Placeholders are written as `{name}` and filled by Fill. Fail-safe
// to the EN label when a key is absent.
public sealed class AggregatorText
{
    /// <summary>
    /// English table and the final fallback for every lookup in T, so any key read through a
    /// property must exist here or the lookup throws KeyNotFoundException. The ordinal comparer
    /// makes keys case-sensitive, so "Accept" would not find "accept".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> En =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["channelOrder"] = "{channel} order",
            ["accept"] = "Accept",
            ["reject"] = "Reject",
            ["ready"] = "Ready",
            ["delivered"] = "Handed to customer",
            ["confirmPreorder"] = "Confirm pre-order",
            ["preorderAt"] = "Pre-order for {time}",
            ["awaitingCourier"] = "Waiting for the {channel} courier",
            ["acceptTitle"] = "Accept the {channel} order",
            ["prepTime"] = "Preparation time",
            ["minutes"] = "{n} min",
            ["customPrep"] = "Custom",
            ["acceptConfirm"] = "Accept · {n} min",
            ["rejectTitle"] = "Reject the {channel} order",
            ["rejectReasonLabel"] = "Reason (the platform shows it to the guest)",
            ["reasonOutOfStock"] = "Items unavailable",
            ["reasonClosing"] = "We are closing",
            ["reasonTooBusy"] = "Too busy right now",
            ["rejectConfirm"] = "Reject order",
            ["cancel"] = "Cancel",
            ["sending"] = "Sending to {channel}…",
            ["promisedPrep"] = "Promised preparation time: {n} min",
            ["rejectedWith"] = "Rejected: {reason}",
            ["ownerNote"] = "{channel} orders are accepted by the owner or an employee with the Orders, Kitchen, POS or Expo section.",
            ["unavailableOnCloud"] = "{channel} is not available for this account — manage the order in the {channel} tablet.",
            ["retry"] = "Retry",
            ["dismiss"] = "Dismiss",
            ["notSaved"] = "{action}: not saved",
            ["noAnswer"] = "{action}: no answer from the server",
            ["failOffline"] = "the platform may already have it — check the order status before retrying",
            ["failSession"] = "sign in again",
            ["failOwnerOnly"] = "only the owner can accept platform orders here",
            ["failForbidden"] = "your position has no right to change orders at this location",
            ["failNotConnected"] = "the platform is not connected at this location",
            ["failPlatform"] = "the platform refused",
            ["failNotFound"] = "order not found",
            ["failUnavailable"] = "not available on this server yet",
            ["failSentNotSaved"] = "sent to the platform, but the order did not update — refresh the list",
            ["failServer"] = "server error",
            ["failAlreadyAccepted"] = "the order was already accepted by {name}",
            ["failAlreadyAcceptedNoName"] = "the order was already accepted",
            ["failWaiterNotAllowed"] = "you can't accept this order now — turn on «Accepting orders» or ask a manager",
            ["flashAccepted"] = "Accepted · {n} min",
            ["flashRejected"] = "Order rejected",
            ["flashReady"] = "Marked ready",
            ["flashDelivered"] = "Handed to customer",
            ["flashPreorder"] = "Pre-order confirmed",
        };

    /// <summary>
    /// Russian table with the same keys as En. A key left out here still resolves, because T falls
    /// back to the English text rather than failing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RuTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["channelOrder"] = "Заказ {channel}",
            ["accept"] = "Принять",
            ["reject"] = "Отклонить",
            ["ready"] = "Готов",
            ["delivered"] = "Выдан клиенту",
            ["confirmPreorder"] = "Подтвердить предзаказ",
            ["preorderAt"] = "Предзаказ на {time}",
            ["awaitingCourier"] = "Ждём курьера {channel}",
            ["acceptTitle"] = "Принять заказ {channel}",
            ["prepTime"] = "Время готовки",
            ["minutes"] = "{n} мин",
            ["customPrep"] = "Своё",
            ["acceptConfirm"] = "Принять · {n} мин",
            ["rejectTitle"] = "Отклонить заказ {channel}",
            ["rejectReasonLabel"] = "Причина (площадка покажет её гостю)",
            ["reasonOutOfStock"] = "Нет позиций в наличии",
            ["reasonClosing"] = "Мы закрываемся",
            ["reasonTooBusy"] = "Сейчас слишком много заказов",
            ["rejectConfirm"] = "Отклонить заказ",
            ["cancel"] = "Отмена",
            ["sending"] = "Отправляем в {channel}…",
            ["promisedPrep"] = "Обещанное время готовки: {n} мин",
            ["rejectedWith"] = "Отклонён: {reason}",
            ["ownerNote"] = "Заказы {channel} принимает владелец или сотрудник с разделом «Заказы», «Кухня», «Касса» или «Выдача».",
            ["unavailableOnCloud"] = "{channel} недоступен для этого аккаунта — ведите заказ в планшете {channel}.",
            ["retry"] = "Повторить",
            ["dismiss"] = "Скрыть",
            ["notSaved"] = "{action}: не сохранилось",
            ["noAnswer"] = "{action}: сервер не ответил",
            ["failOffline"] = "площадка могла уже получить действие — проверьте статус заказа, прежде чем повторять",
            ["failSession"] = "войдите заново",
            ["failOwnerOnly"] = "заказы площадки здесь принимает только владелец",
            ["failForbidden"] = "у вашей должности нет права менять заказы этой точки",
            ["failNotConnected"] = "площадка не подключена у этой точки",
            ["failPlatform"] = "площадка отказала",
            ["failNotFound"] = "заказ не найден",
            ["failUnavailable"] = "на сервере пока недоступно",
            ["failSentNotSaved"] = "площадке отправлено, но заказ не обновился — обновите список",
            ["failServer"] = "ошибка сервера",
            ["failAlreadyAccepted"] = "заказ уже принял(а) {name}",
            ["failAlreadyAcceptedNoName"] = "заказ уже принят",
            ["failWaiterNotAllowed"] = "сейчас вы не можете принять этот заказ — включите «Принимаю заказы» или обратитесь к управляющему",
            ["flashAccepted"] = "Принят · {n} мин",
            ["flashRejected"] = "Заказ отклонён",
            ["flashReady"] = "Отмечен готовым",
            ["flashDelivered"] = "Выдан клиенту",
            ["flashPreorder"] = "Предзаказ подтверждён",
        };

    /// <summary>
    /// Georgian table, keyed exactly like En. Any key missing here also falls back to the English
    /// text through T.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KaTable =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["channelOrder"] = "{channel}-ის შეკვეთა",
            ["accept"] = "მიღება",
            ["reject"] = "უარყოფა",
            ["ready"] = "მზადაა",
            ["delivered"] = "გადაეცა სტუმარს",
            ["confirmPreorder"] = "წინასწარი შეკვეთის დადასტურება",
            ["preorderAt"] = "წინასწარი შეკვეთა {time}-ზე",
            ["awaitingCourier"] = "ველოდებით {channel}-ის კურიერს",
            ["acceptTitle"] = "{channel}-ის შეკვეთის მიღება",
            ["prepTime"] = "მომზადების დრო",
            ["minutes"] = "{n} წთ",
            ["customPrep"] = "სხვა",
            ["acceptConfirm"] = "მიღება · {n} წთ",
            ["rejectTitle"] = "{channel}-ის შეკვეთის უარყოფა",
            ["rejectReasonLabel"] = "მიზეზი (პლატფორმა მას სტუმარს აჩვენებს)",
            ["reasonOutOfStock"] = "პოზიციები არ არის",
            ["reasonClosing"] = "ვიკეტებით",
            ["reasonTooBusy"] = "ახლა ძალიან ბევრი შეკვეთაა",
            ["rejectConfirm"] = "შეკვეთის უარყოფა",
            ["cancel"] = "გაუქმება",
            ["sending"] = "ვაგზავნით {channel}-ში…",
            ["promisedPrep"] = "დაპირებული მომზადების დრო: {n} წთ",
            ["rejectedWith"] = "უარყოფილია: {reason}",
            ["ownerNote"] = "{channel}-ის შეკვეთებს იღებს მფლობელი ან თანამშრომელი განყოფილებით „შეკვეთები“, „სამზარეულო“, „სალარო“ ან „გაცემა“.",
            ["unavailableOnCloud"] = "{channel} ამ ანგარიშისთვის მიუწვდომელია — შეკვეთა მართეთ {channel}-ის პლანშეტში.",
            ["retry"] = "ხელახლა ცდა",
            ["dismiss"] = "დამალვა",
            ["notSaved"] = "{action}: არ შეინახა",
            ["noAnswer"] = "{action}: სერვერმა არ უპასუხა",
            ["failOffline"] = "პლატფორმამ შეიძლება უკვე მიიღო — გამეორებამდე შეამოწმეთ შეკვეთის სტატუსი",
            ["failSession"] = "შედით თავიდან",
            ["failOwnerOnly"] = "პლატფორმის შეკვეთებს აქ მხოლოდ მფლობელი იღებს",
            ["failForbidden"] = "თქვენს თანამდებობას არ აქვს ამ ლოკაციის შეკვეთების შეცვლის უფლება",
            ["failNotConnected"] = "პლატფორმა ამ ლოკაციაზე არ არის დაკავშირებული",
            ["failPlatform"] = "პლატფორმამ უარი თქვა",
            ["failNotFound"] = "შეკვეთა ვერ მოიძებნა",
            ["failUnavailable"] = "სერვერზე ჯერ მიუწვდომელია",
            ["failSentNotSaved"] = "პლატფორმას გაეგზავნა, მაგრამ შეკვეთა არ განახლდა — განაახლეთ სია",
            ["failServer"] = "სერვერის შეცდომა",
            ["failAlreadyAccepted"] = "შეკვეთა უკვე მიიღო: {name}",
            ["failAlreadyAcceptedNoName"] = "შეკვეთა უკვე მიღებულია",
            ["failWaiterNotAllowed"] = "ახლა ამ შეკვეთას ვერ მიიღებთ — ჩართეთ «ვიღებ შეკვეთებს» ან მიმართეთ მენეჯერს",
            ["flashAccepted"] = "მიღებულია · {n} წთ",
            ["flashRejected"] = "შეკვეთა უარყოფილია",
            ["flashReady"] = "მონიშნულია მზად",
            ["flashDelivered"] = "გადაეცა სტუმარს",
            ["flashPreorder"] = "წინასწარი შეკვეთა დადასტურდა",
        };

    /// <summary>
    /// Static field initializers run in textual order, so the three tables above are already built
    /// when these instances are constructed. Moving these lines above the tables would hand null to
    /// the constructor.
    /// </summary>
    internal static readonly AggregatorText EnLabels = new(En);
    internal static readonly AggregatorText Ru = new(RuTable);
    internal static readonly AggregatorText Ka = new(KaTable);

    /// <summary>
    /// Replaces each `{name}` token with the value's ToString(), and a null value becomes an empty
    /// string. Pairs are applied in order over the growing result, and tokens with no matching pair
    /// stay in the text literally. For example, Fill("Accept · {n} min", ("n", 15)) gives "Accept ·
    /// 15 min", while Fill("{channel} order") returns the template unchanged.
    /// </summary>
    public static string Fill(string template, params (string Name, object? Value)[] pairs)
    {
        var s = template;
        foreach (var (name, value) in pairs)
            s = s.Replace("{" + name + "}", value?.ToString() ?? "",
                StringComparison.Ordinal);
        return s;
    }

    /// <summary>
    /// Matching is by prefix after invariant lower-casing. So "ru-RU" and "RU" give Ru, "ka-GE"
    /// gives Ka, and null, "", "en-US" or any other code give EnLabels. Each call returns one of
    /// the three shared instances, never a new one.
    /// </summary>
    public static AggregatorText ForLocale(string? code)
    {
        var low = (code ?? "").ToLowerInvariant();
        return low.StartsWith("ru", StringComparison.Ordinal)
            ? Ru
            : low.StartsWith("ka", StringComparison.Ordinal)
                ? Ka
                : EnLabels;
    }

    /// <summary>
    /// The table this instance reads. It is set once by the constructor and never reassigned.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _t;

    /// <summary>
    /// Private, so the only instances are the three static ones built from the tables in this
    /// class.
    /// </summary>
    private AggregatorText(IReadOnlyDictionary<string, string> t) => _t = t;

    /// <summary>
    /// Tries this instance's table first, then En. A key absent from both throws
    /// KeyNotFoundException instead of returning an empty string.
    /// </summary>
    private string T(string key) => _t.TryGetValue(key, out var v) ? v! : En[key]!;

    // Read-only table access.
    internal IReadOnlyDictionary<string, string> Table => _t;

    /// <summary>
    /// Each property returns the raw template, not filled text. Values containing `{channel}`,
    /// `{n}`, `{time}`, `{reason}`, `{action}` or `{name}` still need Fill before they are shown.
    /// </summary>
    public string  ChannelOrder          => T("channelOrder");
    public string  Accept                => T("accept");
    public string  Reject                => T("reject");
    public string  Ready                 => T("ready");
    public string  Delivered             => T("delivered");
    public string  ConfirmPreorder       => T("confirmPreorder");
    public string  PreorderAt            => T("preorderAt");
    public string  AwaitingCourier       => T("awaitingCourier");
    public string  AcceptTitle           => T("acceptTitle");
    public string  PrepTime              => T("prepTime");
    public string  Minutes               => T("minutes");
    public string  CustomPrep            => T("customPrep");
    public string  AcceptConfirm         => T("acceptConfirm");
    public string  RejectTitle           => T("rejectTitle");
    public string  RejectReasonLabel     => T("rejectReasonLabel");
    public string  ReasonOutOfStock      => T("reasonOutOfStock");
    public string  ReasonClosing         => T("reasonClosing");
    public string  ReasonTooBusy         => T("reasonTooBusy");
    public string  RejectConfirm         => T("rejectConfirm");
    public string  Cancel                => T("cancel");
    public string  Sending               => T("sending");
    public string  PromisedPrep          => T("promisedPrep");
    public string  RejectedWith          => T("rejectedWith");
    public string  OwnerNote             => T("ownerNote");
    public string  UnavailableOnCloud    => T("unavailableOnCloud");
    public string  Retry                 => T("retry");
    public string  Dismiss               => T("dismiss");
    public string  NotSaved              => T("notSaved");
    public string  NoAnswer              => T("noAnswer");
    public string  FailOffline           => T("failOffline");
    public string  FailSession           => T("failSession");
    public string  FailOwnerOnly         => T("failOwnerOnly");
    public string  FailForbidden         => T("failForbidden");
    public string  FailNotConnected      => T("failNotConnected");
    public string  FailPlatform          => T("failPlatform");
    public string  FailNotFound          => T("failNotFound");
    public string  FailUnavailable       => T("failUnavailable");
    public string  FailSentNotSaved      => T("failSentNotSaved");
    public string  FailServer            => T("failServer");
    public string  FailAlreadyAccepted   => T("failAlreadyAccepted");
    /// <summary>
    /// FailAlreadyAccepted carries a `{name}` token and this variant does not. FailureText maps
    /// neither of them, so whoever uses them picks between the two and fills `{name}` itself.
    /// </summary>
    public string  FailAlreadyAcceptedNoName => T("failAlreadyAcceptedNoName");
    public string  FailWaiterNotAllowed  => T("failWaiterNotAllowed");
    public string  FlashAccepted         => T("flashAccepted");
    public string  FlashRejected         => T("flashRejected");
    public string  FlashReady            => T("flashReady");
    public string  FlashDelivered        => T("flashDelivered");
    public string  FlashPreorder         => T("flashPreorder");

    /// <summary>
    /// Only Accept fills a value: `{n}` becomes the minutes given, or 20 when minutes is null. So
    /// Flash(Accept, null) on the English instance gives "Accepted · 20 min", and Flash(Accept, 35)
    /// gives "Accepted · 35 min". Every value not listed falls to the pre-order text.
    /// </summary>
    public string Flash(AggregatorAction a, int? minutes) => a switch
    {
        AggregatorAction.Accept    => Fill(FlashAccepted, ("n", minutes ?? 20)),
        AggregatorAction.Reject    => FlashRejected,
        AggregatorAction.Ready     => FlashReady,
        AggregatorAction.Delivered => FlashDelivered,
        _                          => FlashPreorder,
    };

    /// <summary>
    /// Works like Flash but returns the plain button label. Any value without its own arm gets the
    /// ConfirmPreorder label.
    /// </summary>
    public string ActionLabel(AggregatorAction a) => a switch
    {
        AggregatorAction.Accept    => Accept,
        AggregatorAction.Reject    => Reject,
        AggregatorAction.Ready     => Ready,
        AggregatorAction.Delivered => Delivered,
        _                          => ConfirmPreorder,
    };

    // Failure code → the reason sentence.
    public string FailureText(AggregatorFailure f) => f switch
    {
        AggregatorFailure.Offline     => FailOffline,
        AggregatorFailure.Session     => FailSession,
        AggregatorFailure.OwnerOnly   => FailOwnerOnly,
        AggregatorFailure.Forbidden   => FailForbidden,
        AggregatorFailure.NotConnected => FailNotConnected,
        AggregatorFailure.Platform    => FailPlatform,
        AggregatorFailure.NotFound    => FailNotFound,
        AggregatorFailure.Unavailable => FailUnavailable,
        AggregatorFailure.SentNotSaved => FailSentNotSaved,
        _                             => FailServer,
    };

    // result-line failure copy: "<action>: not saved — reason" or
    // "<action>: no answer from the server — reason".
    public string FailureLine(AggregatorAction? action, AggregatorFailure f,
                              string channelTitle)
    {
        // With no action, the channel title goes in the action slot instead. For example, a null
        // action with channelTitle "Channel" yields "Channel: not saved — …".
        var act = action is { } a ? ActionLabel(a) : channelTitle;
        // Only Offline gets the "no answer from the server" head, and every other failure uses
        // "not saved". Both heads have only their `{action}` token filled here.
        var head = f == AggregatorFailure.Offline
            ? Fill(NoAnswer, ("action", act))
            : Fill(NotSaved, ("action", act));
        // The " — " separator is not taken from any table, so it is the same in every locale.
        // Traced on the English instance: FailureLine(Reject, Offline, t) returns "Reject: no
        // answer from the server — the platform may already have it — check the order status
        // before retrying".
        return $"{head} — {FailureText(f)}";
    }

    /// <summary>
    /// Preset codes stay the same in every locale and only the paired labels are translated. A
    /// fresh list is built on every call, and its order sets the order the three reasons come back
    /// in.
    /// </summary>
    public IReadOnlyList<(string Preset, string Label)> RejectPresets() =>
    [
        ("out-of-stock", ReasonOutOfStock),
        ("closing",      ReasonClosing),
        ("too-busy",     ReasonTooBusy),
    ];
}

/// <summary>
/// Extension methods that convert the history enums into the strings and numbers used for requests
/// and cache keys.
/// </summary>
public static class HistoryWire
{
    // All: [today, yesterday, 7d, 30d, 90d].
    public static readonly IReadOnlyList<HistoryRange> Ranges =
        [HistoryRange.Today, HistoryRange.Yesterday, HistoryRange.D7,
         HistoryRange.D30, HistoryRange.D90];
    /// <summary>
    /// Status groups in the order All, Done, Cancelled.
    /// </summary>
    public static readonly IReadOnlyList<HistoryStatusGroup> Statuses =
        [HistoryStatusGroup.All, HistoryStatusGroup.Done,
         HistoryStatusGroup.Cancelled];

    /// <summary>
    /// The default arm covers D90 and any value not listed, so anything unrecognized is sent as
    /// "90d".
    /// </summary>
    public static string Wire(this HistoryRange r) => r switch
    {
        HistoryRange.Today     => "today",
        HistoryRange.Yesterday => "yesterday",
        HistoryRange.D7        => "7d",
        HistoryRange.D30       => "30d",
        _                      => "90d",
    };

    /// <summary>
    /// Today and Yesterday both count as 1 day, as does any value not listed. Only D7, D30 and D90
    /// return longer spans.
    /// </summary>
    public static int Days(this HistoryRange r) => r switch
    {
        HistoryRange.D7  => 7,
        HistoryRange.D30 => 30,
        HistoryRange.D90 => 90,
        _                => 1,
    };

    /// <summary>
    /// All and any value not listed map to "all".
    /// </summary>
    public static string Wire(this HistoryStatusGroup g) => g switch
    {
        HistoryStatusGroup.Done      => "done",
        HistoryStatusGroup.Cancelled => "cancelled",
        _                            => "all",
    };

    /// <summary>
    /// Lists the raw order statuses that belong to each group: Done has four, Cancelled has two.
    /// All and any value not listed get an empty list, and a new array is built on every call.
    /// </summary>
    public static IReadOnlyList<string> Codes(this HistoryStatusGroup g) => g switch
    {
        HistoryStatusGroup.Done      => ["completed", "paid", "closed", "delivered"],
        HistoryStatusGroup.Cancelled => ["cancelled", "rejected"],
        _                            => [],
    };
}

/// <summary>
/// Positional record with value equality. From is required, while To is nullable and may be left as
/// null.
/// </summary>
public sealed record HistoryWindow(DateTimeOffset From, DateTimeOffset? To);

/// <summary>
/// CacheKey uses only the range, the location (with "*" standing in for null) and the status, so
/// Phone has no effect on it. For example, new HistoryQuery(HistoryRange.D7) gives "7d|*|all", and
/// adding LocationId "L1" with Status Done gives "7d|L1|done".
/// </summary>
public sealed record HistoryQuery(
    HistoryRange Range,
    string? LocationId = null,
    HistoryStatusGroup Status = HistoryStatusGroup.All,
    string? Phone = null)
{
    // "<window>|<location>|<status>"
    public string CacheKey =>
        $"{HistoryWire.Wire(Range)}|{LocationId ?? "*"}|{HistoryWire.Wire(Status)}";
}
