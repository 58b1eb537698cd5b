using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Auth.Storage;
using Garvora.Core.Signal;

namespace Garvora.Orders.Kiosk;

public sealed record KioskMenuFreshness(
    KioskMenuFreshnessState State, long? LoadedAtMs, bool RefreshNow, string? WaitsFor)
{
}

/// <summary>
/// Чистые правила kiosk availability/stop-list UI. Те же структурированные сигналы
/// меню, что в web/store (<see cref="KioskDeviceContract"/>); этот слой не строит и не пишет файлы.
/// </summary>
public static partial class KioskAvailability
{
    /// <summary>Счётчик после тапа: даём серверу шанс вписать в следующий antiqueue-снимок.</summary>
    public const long DelayMs = 180_000;
    /// <summary>Устройство долго было без меню — stop-list нельзя показывать как текущий статус.</summary>
    public const long StaleMs = 900_000;
    /// <summary>Как в web/store BrandingStore.POS_ITEM_SEARCH_LIMIT.</summary>
    public const int SearchLimit = 60;

    /// <summary>Активный признак stop-list. Пустой/неразбираемый <c>until</c> = бессрочная публикация.</summary>
    public static bool IsStoplisted(bool stoplist, string? until, long atMs)
    {
        if (!stoplist) return false;
        if (string.IsNullOrWhiteSpace(until)) return true;
        var u = ParseMs(until);
        // An until value that does not parse keeps the flag indefinite. Otherwise the flag holds
        // strictly before that instant: until 1000 ms gives true at 999 and false at 1000.
        return u is { } v ? atMs < v : true;
    }

    /// <summary>Отдельный признак stop-list для выбранной точки.</summary>
    public static bool IsLocallyStoplisted(
        KioskAvailabilityItem item, string? locationId, long atMs)
    {
        var map = item.StoplistByLocation;
        if (map is null) return false;
        // Пустой locationId никогда не совпадает с честным ключом.
        if (string.IsNullOrWhiteSpace(locationId) || !map.TryGetValue(locationId, out var until)) return false;
        // The presence of the location key is what stops the item. A null or blank value there
        // means no end time.
        return IsStoplisted(true, until, atMs);
    }

    /// <summary>Для каталога/меню: скрыта глобально или недоступна в выбранной точке.</summary>
    public static bool UnavailableHere(
        KioskAvailabilityItem item, string? locationId, long atMs)
        => IsStoplisted(item.Stoplist, item.StoplistUntil, atMs)
            || IsLocallyStoplisted(item, locationId, atMs);

    /// <summary>Ids корзинных позиций, которых нельзя подтвердить к оплате в этой точке.</summary>
    public static IReadOnlyList<string> CartConflicts(
        IEnumerable<string> cartItemIds, IReadOnlyList<KioskAvailabilityItem> items,
        string? locationId, long atMs)
    {
        var byId = new Dictionary<string, KioskAvailabilityItem>(StringComparer.Ordinal);
        // With duplicate ids the last item wins here, while Search keeps the first.
        foreach (var it in items) byId[it.Id] = it;
        // Ids missing from the menu also count as conflicts. Each id is reported once, in
        // first-seen cart order.
        return cartItemIds.Distinct().Where(id =>
            !byId.TryGetValue(id, out var it) || it.Hidden || UnavailableHere(it, locationId, atMs))
            .ToList();
    }

    [GeneratedRegex(@"\p{Mn}+")] private static partial Regex MarksRe();
    [GeneratedRegex(@"\s+")] private static partial Regex SpacesRe();

    /// <summary>Паритет web/store.jsNormalize: lower+NFD, без комбинируемых марок, ё→е, схлопывание пробелов.</summary>
    public static string Normalize(string s)
    {
        // Lowercase first, then decompose, so accents become separate combining marks that the
        // next step strips.
        var t = s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        t = MarksRe().Replace(t, "").Replace('ё', 'е');
        // After this step words are separated by exactly one space, which the split in Search
        // relies on.
        return SpacesRe().Replace(t, " ").Trim();
    }

    /// <summary>Паритет web/store.searchPosItems: пустой query → (недоступные, затем доступные); иначе
    /// ранжированный поиск. Скрытые исключаются всегда. <paramref name="items"/> уже в web-defaults.</summary>
    public static IReadOnlyList<KioskAvailabilityItem> Search(
        IEnumerable<KioskAvailabilityItem> items, string? query, string? locationId,
        long atMs, int limit = SearchLimit)
    {
        // web строит Map по id — дубликат схлопывается (берём первый).
        var visible = items.Where(i => !i.Hidden).DistinctBy(i => i.Id).ToList();
        var q = Normalize(query ?? "");
        // Whitespace-only queries also land here. Each group keeps input order.
        if (q.Length == 0)
        {
            var unav = visible.Where(i => UnavailableHere(i, locationId, atMs));
            var av = visible.Where(i => !UnavailableHere(i, locationId, atMs));
            return unav.Concat(av).Take(limit).ToList();
        }
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // i is the position after hidden and duplicate items are removed. It breaks score ties, so
        // equal matches keep menu order.
        return visible.Select((it, i) =>
            {
                var name = Normalize(it.Name);
                // Words may match in the category name, but ranking looks only at the item name.
                var hay = name + " " + Normalize(it.CategoryName);
                if (!words.All(w => hay.Contains(w, StringComparison.Ordinal))) return default((KioskAvailabilityItem, int, int)?);
                // For the query "latte", "latte large" scores 0 and "iced latte" scores 1. An item
                // matched only through its category, or by words that are not contiguous, scores
                // 2.
                var score = name.StartsWith(q, StringComparison.Ordinal) ? 0
                    : name.Contains(q, StringComparison.Ordinal) ? 1 : 2;
                return (it, score, i);
            })
            .OfType<(KioskAvailabilityItem, int, int)>()
            .OrderBy(x => x.Item2).ThenBy(x => x.Item3)
            .Select(x => x.Item1).Take(limit).ToList();
    }

    /// <summary>Owner merge: публикуем только выбранную точку. null = снимаем конкретный локальный признак.</summary>
    public static JsonObject UpdatesFor(
        string locationId, bool unavailable, string? until = null)
    {
        if (string.IsNullOrWhiteSpace(locationId)) throw new ArgumentException("нет точки", nameof(locationId));
        // A null payload is written as JSON null under the location key, which clears only that
        // location's flag. until is ignored when unavailable is false.
        JsonNode? payload = null;
        if (unavailable)
        {
            var o = new JsonObject();
            // Without until the object is empty, meaning no end time.
            if (!string.IsNullOrWhiteSpace(until)) o["until"] = until;
            payload = o;
        }
        return new JsonObject { ["stoplistByLocation"] = new JsonObject { [locationId] = payload } };
    }

    /// <summary>Тело сигнала: envelope строит вызывающий, здесь только само тело,
    /// без schema/generatePath.</summary>
    public static JsonObject SignalBody(
        string itemId, string categoryId, JsonObject updates, long nowMs, string chainId)
    {
        var body = new JsonObject { ["itemId"] = itemId };
        if (!string.IsNullOrWhiteSpace(categoryId)) body["categoryId"] = categoryId;
        // A JsonNode can have only one parent, and attaching one that already has a parent throws,
        // so such nodes are cloned.
        body["updates"] = updates.Parent is null ? updates : updates.DeepClone();
        body["timestamp"] = nowMs;
        body["updatedAt"] = KioskJson.IsoInstant(nowMs);
        body["chainId"] = chainId;
        return body;
    }

    /// <summary>Ключ S3: owner-root меню, <c>users/{owner}/menu-items/{signalId}.menu-item.update.json</c>.</summary>
    public static string SignalPath(string ownerId, string signalId)
    {
        // A slash in ownerId would move the key under a different prefix, so such an ownerId is
        // rejected.
        if (string.IsNullOrWhiteSpace(ownerId) || ownerId.Contains('/')) throw new ArgumentException("плохой ownerId", nameof(ownerId));
        return $"users/{ownerId}/menu-items/{signalId}.menu-item.update.json";
    }

    /// <summary>chainId — суффикс после первого «_» signalId, как web/store (не lastIndexOf).</summary>
    public static string ChainIdOf(string signalId)
    {
        var i = signalId.IndexOf('_');
        // "a_b_c" gives "b_c". An id without an underscore is its own chainId.
        return i < 0 ? signalId : signalId[(i + 1)..];
    }

    /// <summary>Классификация ошибки записи: 401/403 = право read-only, unsupported =
    /// запись не поддерживается, трансиентное = offline, остальное = ошибка строки.</summary>
    public static KioskAvailabilityWriteResult Classify(Exception e) => e switch
    {
        Garvora.Core.Storage.S3WriteError w when w.Status is 401 or 403
            => KioskAvailabilityWriteResult.Forbidden.Instance,
        Garvora.Core.Storage.S3WriteError w => new KioskAvailabilityWriteResult.Failed($"HTTP {w.Status}{(w.Code is null ? "" : " " + w.Code)}"),
        StorageUnsupportedException => KioskAvailabilityWriteResult.Unsupported.Instance,
        System.IO.IOException or HttpRequestException or System.Net.Sockets.SocketException or TimeoutException
            => KioskAvailabilityWriteResult.Offline.Instance,
        TaskCanceledException { InnerException: TimeoutException } => KioskAvailabilityWriteResult.Offline.Instance,
        _ => new KioskAvailabilityWriteResult.Failed(string.IsNullOrEmpty(e.Message) ? e.GetType().Name : e.Message),
    };

    /// <summary>Старт pending-состояния фазы A: Saving, без причины.</summary>
    public static KioskAvailabilityPending Started(string itemId, bool wantUnavailable, long nowMs)
        => new(itemId, wantUnavailable, nowMs, KioskAvailabilityRowPhase.Saving, null);

    /// <summary>Исход записи фаз A: accepted → WaitingMenu, иначе Failed с причиной (и без счётчика).</summary>
    public static KioskAvailabilityPending AfterWrite(KioskAvailabilityPending p, KioskAvailabilityWriteResult r) => r switch
    {
        KioskAvailabilityWriteResult.Accepted
            => p with { Phase = KioskAvailabilityRowPhase.WaitingMenu, Failure = null },
        _ => p with { Phase = KioskAvailabilityRowPhase.Failed, Failure = r },
    };

    /// <summary>Reconcile pending по свежему меню: запись снимается, когда меню загружено не раньше
    /// записи и фактический статус совпал с желаемым; Failed/Stuck — как есть; после
    /// <see cref="DelayMs"/> — фаза Delayed.</summary>
    public static IReadOnlyDictionary<string, KioskAvailabilityPending> Reconcile(
        IReadOnlyDictionary<string, KioskAvailabilityPending> pending,
        IReadOnlyList<KioskAvailabilityItem> items, string? locationId, long? menuLoadedAtMs, long nowMs)
    {
        var byId = new Dictionary<string, KioskAvailabilityItem>(StringComparer.Ordinal);
        foreach (var it in items) byId[it.Id] = it;
        var next = new Dictionary<string, KioskAvailabilityPending>(StringComparer.Ordinal);
        foreach (var (id, p) in pending)
        {
            // Stuck and Failed rows are carried over unchanged. This method never drops them.
            if (p.Phase is KioskAvailabilityRowPhase.Stuck or KioskAvailabilityRowPhase.Failed)
            { next[id] = p; continue; }
            // A menu loaded before the write cannot reflect it, so a match against such a menu
            // does not count.
            var hasFresh = menuLoadedAtMs is { } m && m >= p.AtMs;
            // An item absent from the menu yields null, which never equals the wanted state, so
            // the row stays pending.
            bool? actual = byId.TryGetValue(id, out var it)
                ? UnavailableHere(it, locationId, nowMs) : null;
            if (hasFresh && actual == p.WantUnavailable) continue;
            // A row written at 1,000,000 ms and still unmatched at 1,180,000 ms turns Delayed.
            // Delayed rows are still dropped once the menu matches.
            next[id] = nowMs - p.AtMs < DelayMs
                ? p
                : p with { Phase = KioskAvailabilityRowPhase.Delayed };
        }
        return next;
    }

    /// <summary>Паритет web/store.kioskMenuFreshness.</summary>
    public static KioskMenuFreshness MenuFreshness(
        long? menuLoadedAtMs, bool menuPending, string? phase, bool hasCart, long nowMs)
    {
        var group = KioskDeviceContract.ApplyTiming(phase, hasCart);
        var now = group == "now";
        // A pending load takes precedence over everything else. Stale needs strictly more than
        // 900,000 ms since load, so exactly 15 minutes still counts as Fresh.
        return new KioskMenuFreshness(
            menuPending ? KioskMenuFreshnessState.Waiting
                : menuLoadedAtMs is null ? KioskMenuFreshnessState.Missing
                : nowMs - menuLoadedAtMs.Value > StaleMs ? KioskMenuFreshnessState.Stale
                : KioskMenuFreshnessState.Fresh,
            menuLoadedAtMs, now, now ? null : group);
    }

    /// <summary>Web/store parity: owner может всегда; manager — если role-map не задала
    /// roles.manager.canHallAdmin=false; waiter/cook/courier/master — только при явном canHallAdmin=true.
    /// Прочие роли всегда read-only.</summary>
    public static bool CanEdit(string? role, JsonObject? posPermissions)
    {
        // The role is trimmed and lowercased, so " Manager " matches manager.
        var r = role?.Trim().ToLowerInvariant() ?? "";
        if (r == "owner") return true;
        // Явный canHallAdmin перекрывает значение роли по умолчанию.
        var fallback = r switch { "manager" => true, "waiter" or "cook" or "courier" or "master" => false, _ => (bool?)null };
        // Unknown and empty roles are read-only whatever the permissions map says.
        if (fallback is null) return false;
        // Reads roles.{role}.canHallAdmin. When that yields no value, the role default applies.
        return KioskJson.StrictBool(KioskJson.Get(KioskJson.Get(KioskJson.Get(posPermissions, "roles") as JsonObject, r) as JsonObject, "canHallAdmin")) ?? fallback.Value;
    }

    public static long? ParseMs(string? s) => KioskJson.ParseMs(s);
}
