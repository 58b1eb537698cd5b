/*
 * Keeps menu edits made while offline in a queue that holds at most one entry per item and owner,
 * and decides whether each queued edit still needs sending once the canonical menu is known. Of
 * builds an entry from a screen edit and its inverse. Enqueue folds the entry into any earlier one
 * through Merge and drops the result when IsNoop finds nothing left to change. MenuOutboxStore
 * saves and loads the list as a JSON array through Encode and Decode. VerdictOf compares an entry
 * with canonical prices and stops, ToPending turns an entry back into a pending edit, and
 * IsOfflineError tells which failures mean there is no network.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

/// <summary>
/// Офлайн-очередь правок меню
/// </summary>
public static class MenuOutbox
{
    /// <summary>правка старше этого считается залежавшейся</summary>
    public const long MaxAgeMs = 12L * 3600_000;

    /// <summary>срок жизни отложенной правки, собранной из очереди</summary>
    public const long HoldMs = 24L * 3600_000;

    /// <summary>
    /// An explicit nowMs is used instead of the system clock, so every time-dependent method here
    /// can be evaluated at a fixed instant.
    /// </summary>
    private static long Now(long? nowMs)
    {
        if (nowMs is { } n) return n;
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Правка с экрана — запись очереди. `edit` — новые значения, `inverse` — прежние значения
    /// тех же полей, из них берутся исходная цена и исходные стопы
    /// </summary>
    public static QueuedEdit Of(DishSummary d, PendingEdit edit, PendingEdit inverse, string owner, string name, long? nowMs = null) => new()
    {
        ItemId = d.Id, Name = name, Owner = owner, CategoryId = d.CategoryId,
        HasPrice = edit.HasPrice, Price = edit.Price, PriceLoc = edit.PriceLoc,
        PriceBefore = edit.HasPrice ? inverse.Price : null,
        HasGlobalStop = edit.HasGlobalStop, Stoplist = edit.Stoplist,
        StoplistUntil = edit.StoplistUntil,
        GlobalWasStopped = edit.HasGlobalStop && inverse.Stoplist,
        LocalStops = edit.LocalStops.ToDictionary(
            kv => kv.Key,
            kv => new QueuedStop(kv.Value.Stop, kv.Value.Until,
                    inverse.LocalStops.TryGetValue(kv.Key, out var b) && b.Stop)),
        QueuedAtMs = Now(nowMs),
    };

    /// <summary>
    /// Drops the queue bookkeeping (owner, name, category, PriceBefore, the was-stopped flags,
    /// QueuedAtMs). The expiry counts from now rather than from queuing, so with the default HoldMs
    /// a restored edit lives 24 hours from the restore.
    /// </summary>
    public static PendingEdit ToPending(QueuedEdit q, long? nowMs = null, long holdMs = HoldMs) => new()
    {
        ItemId = q.ItemId,
        HasPrice = q.HasPrice, Price = q.Price, PriceLoc = q.PriceLoc,
        HasGlobalStop = q.HasGlobalStop, Stoplist = q.Stoplist, StoplistUntil = q.StoplistUntil,
        LocalStops = q.LocalStops.ToDictionary(kv => kv.Key, kv => (Stop: kv.Value.Stop, Until: kv.Value.Until)),
        ExpiresAtMs = Now(nowMs) + holdMs,
    };

    /// <summary>
    /// Правка позже прежней сливается с ней: исходные значения (`PriceBefore`, прежние стопы,
    /// время постановки) — от прежней, все остальные поля — от позже пришедшей
    /// </summary>
    public static QueuedEdit Merge(QueuedEdit? old, QueuedEdit newer)
    {
        // Only entries for the same item merge. With no earlier entry, the newer one is taken
        // unchanged.
        if (old is null || old.ItemId != newer.ItemId) return newer;
        // When both edits set a price for the same location, and two null locations count as the
        // same, the first PriceBefore survives. For example, 100→120 followed by 120→130 merges to
        // 100→130.
        bool samePriceIdent = old.HasPrice && newer.HasPrice && old.PriceLoc == newer.PriceLoc;
        var localStops = new Dictionary<string, QueuedStop>();
        // Uses the union of location ids. A location present on one side only is taken as it is;
        // when both have it, the newer stop and until win but WasStopped stays from the older,
        // recording the state before the first edit.
        foreach (var locId in old.LocalStops.Keys.Concat(newer.LocalStops.Keys).Distinct())
        {
            old.LocalStops.TryGetValue(locId, out var o);
            newer.LocalStops.TryGetValue(locId, out var n);
            localStops[locId] = (o, n) switch
            {
                (null, _) => n!,
                (_, null) => o,
                _ => n! with { WasStopped = o.WasStopped },
            };
        }
        // Each group (price, global stop) comes from the newer edit if it set that group,
        // otherwise from the older. QueuedAtMs stays from the older edit, so the Stale age in
        // VerdictOf counts from the first edit.
        return newer with
        {
            HasPrice = old.HasPrice || newer.HasPrice,
            Price = newer.HasPrice ? newer.Price : old.Price,
            PriceLoc = newer.HasPrice ? newer.PriceLoc : old.PriceLoc,
            PriceBefore = samePriceIdent ? old.PriceBefore : (newer.HasPrice ? newer.PriceBefore : old.PriceBefore),
            HasGlobalStop = old.HasGlobalStop || newer.HasGlobalStop,
            Stoplist = newer.HasGlobalStop ? newer.Stoplist : old.Stoplist,
            StoplistUntil = newer.HasGlobalStop ? newer.StoplistUntil : old.StoplistUntil,
            GlobalWasStopped = old.HasGlobalStop ? old.GlobalWasStopped : newer.GlobalWasStopped,
            LocalStops = localStops,
            QueuedAtMs = old.QueuedAtMs,
        };
    }

    /// <summary>
    /// Правка, что ничего не меняет относительно прежних значений, — не для очереди
    /// </summary>
    public static bool IsNoop(QueuedEdit q)
    {
        // Prices within half a cent of PriceBefore count as unchanged, so 100 → 100.004 is a
        // no-op. The stop checks compare only the stop flags with their before values; the until
        // times are not compared.
        bool priceNoop = !q.HasPrice || SamePrice(q.Price, q.PriceBefore);
        bool stopNoop = !q.HasGlobalStop || q.Stoplist == q.GlobalWasStopped;
        bool locNoop = q.LocalStops.Values.All(s => s.Stop == s.WasStopped);
        return priceNoop && stopNoop && locNoop;
    }

    /// <summary>
    /// Send means canonical data still differs without a conflict, Already means it matches,
    /// Conflict means the price was changed elsewhere, and Stale means the entry is older than
    /// MaxAgeMs.
    /// </summary>
    public enum Verdict { Send, Already, Conflict, Stale }

    /// <summary>Вердикт автосведения: отправить / уже стоит / спор / поздно</summary>
    public static Verdict VerdictOf(
        QueuedEdit q,
        double? canonPrice,
        IReadOnlyDictionary<string, double> canonLocationPrices,
        bool canonStoplist,
        string? canonStoplistUntil,
        IReadOnlyDictionary<string, string?> canonStopByLocation,
        long? nowMs = null)
    {
        long now = Now(nowMs);
        // An entry queued at 0 and checked at 12 h + 1 ms is Stale; one checked at exactly 12 h is
        // not.
        if (now - q.QueuedAtMs > MaxAgeMs) return Verdict.Stale;
        var nowAt = DateTimeOffset.FromUnixTimeMilliseconds(now);
        bool take = false;

        // Uses the location price when PriceLoc is set and that location has a canonical price;
        // otherwise uses the base price.
        double? currentPrice = q.PriceLoc is { } loc && canonLocationPrices.TryGetValue(loc, out var lp)
            ? lp : canonPrice;
        if (q.HasPrice)
        {
            if (!SamePrice(currentPrice, q.Price))
            {
                // With a before value of 100 and a queued value of 120, a canonical 100 gives
                // Send, while a canonical 110 gives Conflict. A null PriceBefore never conflicts.
                if (q.PriceBefore is null || SamePrice(currentPrice, q.PriceBefore)) take = true;
                else return Verdict.Conflict;
            }
        }
        if (q.HasGlobalStop)
        {
            // The canonical stop is evaluated at now together with its until. A different flag, or
            // the same active stop with a different until, needs sending.
            bool canon = MenuAvailability.IsStoplisted(canonStoplist, canonStoplistUntil, nowAt);
            if (canon != q.Stoplist || q.Stoplist && canonStoplistUntil != q.StoplistUntil) take = true;
        }
        foreach (var (locId, s) in q.LocalStops)
        {
            bool canon;
            string? until;
            bool have = canonStopByLocation.TryGetValue(locId, out until);
            // A location missing from the canonical map counts as not stopped.
            canon = have && MenuAvailability.IsStoplisted(true, until, nowAt);
            if (canon != s.Stop || s.Stop && until != s.Until) take = true;
        }
        // Stop differences never produce Conflict; only the price check does.
        if (!take) return Verdict.Already;
        return Verdict.Send;
    }

    /// <summary>
    /// Builds the canonStopByLocation map for VerdictOf from "stoplistByLocation". Entries that are
    /// not objects are skipped, and a missing or blank "until" becomes null. A null input or a
    /// missing key gives an empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, string?> StopByLocationOf(JsonObject? raw)
    {
        var o = new Dictionary<string, string?>();
        if (raw?["stoplistByLocation"] is not JsonObject st) return o;
        foreach (var (locId, node) in st)
        {
            if (node is JsonObject body)
            {
                var until = Wire.Str(body, "until");
                o[locId] = until != null && !string.IsNullOrWhiteSpace(until) ? until : null;
            }
        }
        return o;
    }

    public static bool IsOfflineError(Exception e)
    {
        var current = (Exception?)e;
        // Checks the exception itself and at most five inner exceptions.
        for (int depth = 0; current != null && depth < 6; depth++, current = current.InnerException)
        {
            if (current is OfflineWriteException) return true;
            if (StorageReadFailures.Classify(current) == StorageReadFailure.Offline) return true;
            // An HttpRequestException with no status code is treated as offline; one carrying an
            // HTTP status is not.
            if (current is System.Net.Sockets.SocketException
                || current is HttpRequestException { StatusCode: null } || current is TimeoutException)
                return true;
            var msg = current.Message;
            // The last resort is matching the message text, case-insensitively.
            if (msg.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Unable to resolve host", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Network is unreachable", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Optional fields are written only when set, and the price and global-stop groups only when
    /// their Has flag is true. A set price with a null value is written as JSON null.
    /// </summary>
    public static string Encode(IEnumerable<QueuedEdit> list)
    {
        var root = new JsonArray();
        foreach (var q in list)
        {
            var jo = new JsonObject
            {
                ["itemId"] = q.ItemId,
                ["name"] = q.Name,
                ["owner"] = q.Owner,
            };
            if (q.CategoryId != null) jo["categoryId"] = q.CategoryId;
            jo["queuedAtMs"] = q.QueuedAtMs;
            if (q.HasPrice)
            {
                jo["hasPrice"] = true;
                jo["price"] = q.Price is { } p ? JsonValue.Create(p) : null;
                if (q.PriceLoc != null) jo["priceLoc"] = q.PriceLoc;
                if (q.PriceBefore is { } b) jo["priceBefore"] = b;
            }
            if (q.HasGlobalStop)
            {
                jo["hasGlobalStop"] = true;
                jo["stoplist"] = q.Stoplist;
                if (q.StoplistUntil != null) jo["stoplistUntil"] = q.StoplistUntil;
                jo["globalWasStopped"] = q.GlobalWasStopped;
            }
            if (q.LocalStops.Count > 0)
            {
                var st = new JsonObject();
                foreach (var (locId, s) in q.LocalStops)
                {
                    var body = new JsonObject { ["stop"] = s.Stop };
                    if (s.Until != null) body["until"] = s.Until;
                    body["wasStopped"] = s.WasStopped;
                    st[locId] = body;
                }
                jo["localStops"] = st;
            }
            root.Add(jo);
        }
        return root.ToJsonString();
    }

    public static IReadOnlyList<QueuedEdit> Decode(string text)
    {
        // Blank text, invalid JSON or a non-array root each give an empty list.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<QueuedEdit>();
        JsonArray arr;
        try { arr = JsonNode.Parse(text) as JsonArray ?? new JsonArray(); }
        catch (System.Text.Json.JsonException) { return Array.Empty<QueuedEdit>(); }
        var list = new List<QueuedEdit>();
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            // Entries that are not objects, or that have no itemId, are skipped. An entry failing
            // with InvalidOperationException or FormatException is dropped alone, and the rest
            // still load.
            var itemId = Wire.Str(o, "itemId"); if (itemId == null) continue;
            try
            {
                var localStops = new Dictionary<string, QueuedStop>();
                if (o["localStops"] is JsonObject st)
                {
                    foreach (var (locId, n) in st)
                    {
                        if (n is JsonObject body)
                        {
                            localStops[locId] = new QueuedStop(
                                Wire.Bool(body, "stop"),
                                Wire.Str(body, "until"),
                                Wire.Bool(body, "wasStopped"));
                        }
                    }
                }

                list.Add(new QueuedEdit
                {
                    ItemId = itemId,
                    Name = Wire.Str(o, "name") ?? "",
                    Owner = Wire.Str(o, "owner") ?? "",
                    CategoryId = Wire.Str(o, "categoryId"),
                    HasPrice = Wire.Bool(o, "hasPrice"),
                    Price = Wire.Dbl(o, "price"),
                    PriceLoc = Wire.Str(o, "priceLoc"),
                    PriceBefore = Wire.Dbl(o, "priceBefore"),
                    HasGlobalStop = Wire.Bool(o, "hasGlobalStop"),
                    Stoplist = Wire.Bool(o, "stoplist"),
                    StoplistUntil = Wire.Str(o, "stoplistUntil"),
                    GlobalWasStopped = Wire.Bool(o, "globalWasStopped"),
                    LocalStops = localStops,
                    QueuedAtMs = Wire.Lng(o, "queuedAtMs") ?? 0,
                });
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException) { }
        }
        return list;
    }

    /// <summary>
    /// Одна позиция одного владельца — самое большее одна запись: новая сливается с прежней
    /// той же позиции, а сведённая в ноль убирается из очереди
    /// </summary>
    public static IReadOnlyList<QueuedEdit> Enqueue(IReadOnlyList<QueuedEdit> list, QueuedEdit q)
    {
        // Matches on both item and owner, because Merge itself checks only ItemId.
        var merged = Merge(list.FirstOrDefault(x => x.ItemId == q.ItemId && x.Owner == q.Owner), q);
        var kept = list.Where(x => x.ItemId != q.ItemId || x.Owner != q.Owner).ToList();
        // The merged entry moves to the end of the list. If 100→120 is followed by 120→100, the
        // merge is 100→100 and the item leaves the queue.
        if (!IsNoop(merged)) kept.Add(merged);
        return kept;
    }

    private static bool SamePrice(double? a, double? b)
    {
        // Values are equal within 0.005. Two nulls are equal; a null and a number are not.
        if (a is { } x && b is { } y) return Math.Abs(x - y) < 0.005;
        return a is null && b is null;
    }
}

/// <summary>
/// IsOfflineError treats this type as offline at any depth of the exception chain.
/// </summary>
public sealed class OfflineWriteException : Exception
{
    public OfflineWriteException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Файл очереди</summary>
public sealed class MenuOutboxStore
{
    private string path;
    public const string FileName = "menu-outbox.json";
    /// <summary>
    /// Serializes Load and Save within one store instance only.
    /// </summary>
    private readonly Lock _lock = new();

    public MenuOutboxStore(string path) { this.path = path; }

    public IReadOnlyList<QueuedEdit> Load()
    {
        lock (_lock)
        {
            try
            {
                // Bad content is handled by Decode; a missing file, an I/O error or denied access
                // each give an empty queue.
                return File.Exists(path) ? MenuOutbox.Decode(File.ReadAllText(path)) : Array.Empty<QueuedEdit>();
            }
            catch (IOException) { return Array.Empty<QueuedEdit>(); }
            catch (UnauthorizedAccessException) { return Array.Empty<QueuedEdit>(); }
        }
    }

    public void Save(IEnumerable<QueuedEdit> list)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writes to a temporary file and then moves it over the target, so the target is
                // replaced in one move rather than rewritten in place. Write failures are
                // swallowed and leave the last saved file as it was.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, MenuOutbox.Encode(list));
                File.Move(tmp, path, overwrite: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
