using Garvora.Core.Net;

namespace Garvora.Platform.Notifications;

/// <summary>
/// План одной регистрации, который возвращает <see cref="PushRules.Plan"/>.
/// </summary>
public sealed record PushPlan(bool RotateFirst, bool DeletePrevious, bool Put)
{
}

/// <summary>
/// Решения движка регистрации и доставки входящих push-событий чистыми функциями —
/// по ним и тестируются инварианты «после рестарта свежее событие доставляется»,
/// «повтор того же eventId не дублируется» и «после cursor-ресинка старые события пропускаются».
/// </summary>
public static class PushRules
{
    /// <summary>
    /// 12 * 3_600_000 ms is 43,200,000 ms: a registration older than 12 hours is sent again.
    /// </summary>
    public const long RefreshIntervalMs = 12 * 3_600_000;
    /// <summary>
    /// 7 * 24 * 3_600_000 = 604,800,000 ms fits in int, so the product does not overflow before
    /// widening to long.
    /// </summary>
    public const long SeenTtlMs = 7 * 24 * 3_600_000;
    public const int SeenMax = 500;

    /// <summary>
    /// План одной регистрации.
    /// Единственный путь смены идентичности — полный rotate с очисткой этой установки на
    /// strict-сервере, поэтому PUT нового записывают через этот путь, никогда через
    /// prev-заголовок.
    /// </summary>
    public static PushPlan Plan(Registered? prev, bool rotatePending, string identity,
        string installationId, string surface, string provider, string token,
        long nowMs, bool force = false)
    {
        // A change of identity is only detected against an existing record; with no previous
        // record the registration is a plain first PUT.
        var changed = prev is not null && prev.Identity != identity;
        var rotate = rotatePending || changed;
        // materialize заменили surface/install (пере-верификация у admin после входа): сервер
        // обновляет установку только через prev-заголовок, без rotate (rotate отозвал бы
        // confirmed)
        var cross = prev is not null && !changed && (prev.Provider != provider
            || prev.InstallationId != installationId || prev.Surface != surface);
        // A stored time in the future (clock moved back) also forces a PUT, as does reaching the
        // refresh age exactly: 12 hours after AtMs the comparison is false.
        var put = force || rotate || cross || prev is null || changed || prev.Token != token || nowMs < prev.AtMs
            || !(nowMs - prev.AtMs < RefreshIntervalMs);
        // DeletePrevious carries only the cross case, which by construction excludes an identity
        // change, so rotate and prev-header deletion never come from the same cause.
        return new PushPlan(rotate, cross, force || rotate || put);
    }

    /// <summary>
    /// Доставлять ли событие и новая карта просмотренных.
    /// Без eventId доставляется всегда — сервер и так сведёт одинаковые уведомления
    /// тегом; новое событие глушится только повторением того же eventId.
    /// </summary>
    public static (bool Deliver, Dictionary<string, long> Seen) FirstDelivery(
        IReadOnlyDictionary<string, long> seen, string? eventId, long nowMs)
    {
        // Pruning runs before the lookup, so an eventId older than the TTL is delivered again
        // instead of being suppressed.
        var map = Prune(seen, nowMs);
        if (string.IsNullOrWhiteSpace(eventId)) return (true, map);
        if (map.ContainsKey(eventId)) return (false, map);
        map[eventId] = nowMs;
        // Pruning again after the insert keeps the map at SeenMax; the newest entry has the
        // largest time and is never the one dropped.
        return (true, Prune(map, nowMs));
    }

    /// <summary>Карта просмотренных без просроченных по TTL и с числом не больше SeenMax.</summary>
    public static Dictionary<string, long> Prune(IReadOnlyDictionary<string, long> seen, long nowMs)
    {
        // Entries stamped after nowMs are dropped as well, so a backwards clock jump clears them
        // rather than keeping them alive.
        var live = seen.Where(p => p.Value <= nowMs && nowMs - p.Value < SeenTtlMs).ToList();
        // Over the limit the most recent SeenMax entries survive; with equal times the choice
        // between them is not fixed.
        if (live.Count > SeenMax) live = live.OrderByDescending(p => p.Value).Take(SeenMax).ToList();
        return live.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// События после сохранённого курсора из отданных сервером, сравнение EventId
    /// в ordinal-порядке строк.
    /// </summary>
    public static IReadOnlyList<InboxEvent> After(IReadOnlyList<InboxEvent> events, string? cursor) =>
        string.IsNullOrEmpty(cursor)
            ? events
            : events.Where(e => string.CompareOrdinal(e.EventId, cursor) > 0).ToList();
}
