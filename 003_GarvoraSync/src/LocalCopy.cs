using Garvora.Core;

namespace Garvora.Sync;

/// <summary>Локальная копия документов под областью доверия.</summary>
/// <remarks>
/// Сохранение, чтение и применение дельт выполняются под общей блокировкой.
/// Устаревшие записи вытесняются по возрасту и по количеству документов на домен.
/// </remarks>
public sealed class LocalCopy : IDisposable
{
    /// <summary>14 дней с последнего сохранения; чтение срок не продлевает.</summary>
    public const long DefaultRetentionMs = 14L * 24 * 3600 * 1000;

    /// <summary>Предел документов на область доверия и домен.</summary>
    public const int DefaultMaxDocsPerDomain = 2000;

    /// <summary>Удаление устаревших записей выполняется не чаще этого интервала.</summary>
    internal const long PruneThrottleMs = 10L * 60 * 1000;

    /// <summary>Метка отсутствующего документа в версии.</summary>
    internal const string Absent = "absent";

    private readonly ILocalCopyStore _store;
    private readonly Func<long> _clock;
    private readonly Func<CopyDomain, string, ICopyReducer> _reducers;
    private readonly long _retentionMs;
    private readonly int _maxDocs;
    private readonly PinnedCopyStore? _pinned;  // закрепленные документы
    private readonly Func<CopyDomain, string, bool> _pins;
    private long? _lastPruneAtMs;
    private readonly object _lock = new();

    public LocalCopy(
        ILocalCopyStore store,
        Func<long>? clock = null,
        Func<CopyDomain, string, ICopyReducer>? reducers = null,
        long retentionMs = DefaultRetentionMs,
        int maxDocsPerDomain = DefaultMaxDocsPerDomain,
        PinnedCopyStore? pinned = null,
        Func<CopyDomain, string, bool>? pins = null)
    {
        _store = store;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _reducers = reducers ?? DefaultReducer;
        _retentionMs = retentionMs;
        _maxDocs = maxDocsPerDomain;
        _pinned = pinned;
        _pins = pins ?? WorkingSet.Pins;
    }

    public ILocalCopyStore Store => _store;
    public PinnedCopyStore? Pinned => _pinned;

    /// <summary>Подменяемая стратегия пересчета, по умолчанию <c>MapEntryReducer</c>
    /// для карт, <see cref="WholeDocReducer"/> для полного документа заказа.</summary>
    public static ICopyReducer DefaultReducer(CopyDomain domain, string docKey) =>
        domain == CopyDomain.Orders && docKey.EndsWith(".order.json", StringComparison.Ordinal)
            ? WholeDocReducer.Instance
            : MapEntryReducer.Instance;

    // ---- сохранение ----
    
    public CopySnapshot Save(CopyScope scope, CopyDomain domain, string docKey, string body,
        string? version = null, long? seq = null)
    {
        lock (_lock) return SaveLocked(scope.Key, domain, docKey, body, version, seq);
    }

    /// <summary>Сервер говорит, что документа нет.</summary>
    public CopySnapshot SaveMissing(CopyScope scope, CopyDomain domain, string docKey)
    {
        lock (_lock) return SaveLocked(scope.Key, domain, docKey, null, null, null);
    }

    /// <summary>Прочитать без ограничения возрастом — для режима без подключения.</summary>
    public CopySnapshot? Peek(CopyScope scope, CopyDomain domain, string docKey)
    {
        lock (_lock)
        {
            CopySnapshot? snap;
            try { snap = _store.Get(scope.Key, domain, docKey); }
            catch (Exception)
            {
                // When the main store throws, the pinned copy is the fallback. The original
                // exception is rethrown only when no pinned copy exists.
                var pinnedSnap = PinnedGet(scope.Key, domain, docKey);
                if (pinnedSnap is not null) return pinnedSnap;
                throw;
            }
            // A null from the main store also falls back to the pinned copy.
            return snap ?? PinnedGet(scope.Key, domain, docKey);
        }
    }

    public WorkingSetManifest? WorkingSetOf(CopyScope scope)
    {
        lock (_lock) return Try(() => _pinned?.Manifest(scope.Key));
    }

    public WorkingSetStatus? WorkingSetStatusOf(CopyScope scope)
    {
        lock (_lock) return Try(() => _pinned?.Status(scope.Key));
    }

    /// <summary>Области доверия в закрепленном хранилище, принадлежащие данной личности.</summary>
    public IReadOnlyList<string> WorkingSetScopes(string identity)
    {
        // Any exception in the pinned store yields an empty list instead of propagating.
        lock (_lock) return Try(() => _pinned?.Scopes().Where(s => Owns(identity, s)).ToList())
            ?? new List<string>();
    }

    /// <summary>Помечен ли документ как необходимый для пересинхронизации.
    /// Не возвращает <c>true</c> для документа, которого нет.</summary>
    public bool NeedsResnapshot(CopyScope scope, CopyDomain domain, string docKey) =>
        Peek(scope, domain, docKey)?.NeedsResnapshot ?? false;

    // ---- чтение в рабочем режиме ----
    
    /// <summary>
    /// Загрузка: свежие данные -> копия; ошибка сети или разбора -> копия.
    /// </summary>
    public async Task<CopyRead<T>> LoadAsync<T>(CopyScope scope, CopyDomain domain, string docKey,
        T empty, Func<string, T> parse, Func<Task<Fetched>> fetch, CancellationToken ct = default)
    {
        Fetched fetched;
        try
        {
            fetched = await fetch().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Отмена — не сетевой сбой: пробрасывается.
            throw;
        }
        catch (Exception e)
        {
            // Any failure to fetch, including an OperationCanceledException whose token is not
            // this ct, is served from the copy.
            return FromCopy(scope, domain, docKey, empty, parse, e);
        }

        return fetched switch
        {
            Fetched.Found f => ReadFound(f),
            // Иначе — штатное отсутствие документа.
            _ => Missing(),
        };

        CopyRead<T> ReadFound(Fetched.Found f)
        {
            T doc;
            // The body is parsed before saving, so an unparsable response never replaces the
            // stored copy.
            try { doc = parse(f.Body); }
            catch (Exception e) { return FromCopy(scope, domain, docKey, empty, parse, e); }
            // Save takes the lock itself; LoadAsync holds no lock while awaiting the fetch.
            var snap = Save(scope, domain, docKey, f.Body, f.Version, f.Seq);
            return new CopyRead<T>(CopyState.Fresh, doc, snap.FetchedAtMs, null);
        }

        CopyRead<T> Missing()
        {
            var snap = SaveMissing(scope, domain, docKey);
            return new CopyRead<T>(CopyState.Empty, empty, snap.FetchedAtMs, null);
        }
    }

    /// <summary>Прочитать только копию — после сбоя сети.</summary>
    public CopyRead<T>? Read<T>(CopyScope scope, CopyDomain domain, string docKey, T empty,
        Func<string, T> parse)
    {
        var snap = Peek(scope, domain, docKey);
        if (snap is null) return null;
        if (snap.Body is null) return new CopyRead<T>(CopyState.Empty, empty, snap.FetchedAtMs, null);
        // A stored body that fails to parse is reported as null, the same as having no copy.
        try { return new CopyRead<T>(CopyState.Cached, parse(snap.Body), snap.FetchedAtMs, null); }
        catch (Exception) { return null; }
    }

    // Ошибка и копия вместе: не оказалось копии — сам сбой, с копией — она рабочая.
    private CopyRead<T> FromCopy<T>(CopyScope scope, CopyDomain domain, string docKey, T empty,
        Func<string, T> parse, Exception e)
    {
        var snap = Peek(scope, domain, docKey);
        // Failed carries default for the document, so callers must check the state before using
        // the value.
        if (snap is null) return new CopyRead<T>(CopyState.Failed, default!, null, e);
        // A stored "missing" answer is served as Cached with the empty value, while the error is
        // kept.
        if (snap.Body is null) return new CopyRead<T>(CopyState.Cached, empty, snap.FetchedAtMs, e);
        try { return new CopyRead<T>(CopyState.Cached, parse(snap.Body), snap.FetchedAtMs, e); }
        catch (Exception) { return new CopyRead<T>(CopyState.Failed, default!, null, e); }
    }

    // ---- применение дельты ----

    /// <summary>
    /// Применить дельту. Работает под общей блокировкой, включая проверку последовательности:
    /// без нее два параллельных применения одной дельты применили бы ее дважды.
    /// </summary>
    public DeltaOutcome ApplyDelta(CopyScope scope, CopyDomain domain, string docKey, CopyDelta delta)
    {
        lock (_lock)
        {
            var scopeKey = scope.Key;
            // Only the main store is consulted here, not the pinned copy. A document that exists
            // only as pinned is treated as having no snapshot.
            var snap = _store.Get(scopeKey, domain, docKey);
            if (snap is null)
            {
                // Упорядоченная дельта без снимка ждет в буфере.
                if (delta.Seq is not null) _store.PutDelta(scopeKey, domain, docKey, delta);
                // Unnumbered deltas without a snapshot are dropped, because nothing could order
                // them later.
                return DeltaOutcome.NoSnapshot;
            }
            var reducer = _reducers(domain, docKey);
            var now = _clock();

            // Дельта без номера применяется сразу.
            if (delta.Seq is null)
            {
                var reduced = reducer.Reduce(snap.Body, delta);
                // An unnumbered delta that changes nothing is reported as Duplicate, and nothing
                // is written.
                if (reduced is null) return DeltaOutcome.Duplicate;
                _store.Put(snap with { Body = reduced, Version = null, FetchedAtMs = now });
                return DeltaOutcome.Applied;
            }

            var toSeq = delta.Seq.Value;
            // Deltas numbered at or below the stored seq are already applied. Rejecting them keeps
            // replays from being applied twice.
            if (snap.Seq is long from && toSeq <= from) return DeltaOutcome.Duplicate;

            // Снимок без номера или пробел в последовательности: дельта уходит в буфер,
            // документ помечается для пересинхронизации.
            if (snap.Seq is not long have || toSeq > have + 1)
            {
                _store.PutDelta(scopeKey, domain, docKey, delta);
                // The store is written only when the flag changes, which avoids a redundant write
                // on every early delta.
                if (!snap.NeedsResnapshot) _store.Put(snap with { NeedsResnapshot = true });
                return DeltaOutcome.NeedsSnapshot;
            }

            // For an ordered delta, a null from the reducer keeps the body but still advances seq.
            // Only the unnumbered branch treats null as Duplicate.
            var reducedDoc = reducer.Reduce(snap.Body, delta) ?? snap.Body;
            var applied = snap with { Body = reducedDoc, Version = null, Seq = toSeq, FetchedAtMs = now };
            // Следующие за ней дельты из буфера доливаются сразу.
            _store.Put(Drain(applied, reducer));
            return DeltaOutcome.Applied;
        }
    }

    // ---- области доверия ----
    
    /// <summary>
    /// Вход в область доверия: из хранилищ уходят записи иных личностей.
    /// </summary>
    public void Bind(string identity)
    {
        lock (_lock)
        {
            // Scopes() also lists scopes that hold only buffered deltas, so those are deleted too.
            foreach (var scope in _store.Scopes())
            {
                if (!Owns(identity, scope))
                    _store.DeleteScope(scope);
            }
            if (_pinned is { } pinned)
            {
                // The pinned store is filtered by the same rule, so another user's pinned
                // documents do not survive a login.
                foreach (var scope in pinned.Scopes()) if (!Owns(identity, scope)) pinned.DeleteScope(scope);
            }
        }
    }

    /// <summary>Выход — все записи, включая закрепленные.</summary>
    public void PurgeAll()
    {
        lock (_lock)
        {
            _store.DeleteAll();
            _pinned?.DeleteAll();
        }
    }

    /// <summary>
    /// Only the main store is disposed; the pinned store is left to its owner.
    /// </summary>
    public void Dispose() => (_store as IDisposable)?.Dispose();

    // ---- внутреннее ----

    private CopySnapshot SaveLocked(string scope, CopyDomain domain, string docKey,
        string? body, string? version, long? seq)
    {
        var now = _clock();
        // The version is the server's, else a hash of the body, else Absent when the server
        // reported no document. So a missing document still compares equal on a repeated
        // SaveMissing.
        var v = version ?? (body is null ? null : CopyVersion.Of(body)) ?? Absent;
        var existing = _store.Get(scope, domain, docKey);
        // A new snapshot is built only when something differs; an identical save just refreshes
        // FetchedAtMs, which restarts the retention age. A pending NeedsResnapshot always counts
        // as a change, so saving the same body clears the flag.
        var changed = !(existing is not null &&
                                       existing.Version == v && existing.Body == body &&
                                       existing.Seq == seq && !existing.NeedsResnapshot);
        var snap = changed
            ? new CopySnapshot(scope, domain, docKey, body, v, seq, now, false)
            : existing! with { FetchedAtMs = now };

        // Снимок с номером снимает поглощенные дельты и доливает следующие из буфера;
        // снимок без номера сбрасывает буфер документа целиком.
        if (seq is long s)
        {
            // Buffered deltas numbered at or below the snapshot's seq are already contained in it.
            // For example, seq 7 drops deltas 5..7, and Drain can then apply 8, 9 and so on.
            _store.DropDeltas(scope, domain, docKey, s);
            snap = Drain(snap, _reducers(domain, docKey));
        }
        else
        {
            // A snapshot without a number cannot anchor any ordered delta, so every buffered delta
            // for the document is discarded.
            _store.DropDeltas(scope, domain, docKey, null);
        }

        _store.Put(snap);

        // Закрепляемые документы дублируются в закрепленное хранилище.
        if (_pinned is { } pinned && _pins(snap.Domain, docKey))
            pinned.Commit(snap, now);

        MaybePrune(now);
        return snap;
    }

    private CopySnapshot? PinnedGet(string scope, CopyDomain domain, string docKey)
    {
        var pinned = _pinned;
        if (pinned is null) return null;
        // Documents that are not pinned are never read from the pinned store, even if an entry
        // exists there.
        if (!_pins(domain, docKey)) return null;
        return Try(() => pinned.Get(scope, domain, docKey));
    }

    /// <summary>
    /// Ownership is either an exact match or the identity plus a colon as a prefix. For example,
    /// "u1" owns "u1" and "u1:shop" but not "u10".
    /// </summary>
    private static bool Owns(string identity, string scope) =>
        scope == identity || scope.StartsWith(identity + ":", StringComparison.Ordinal);

    private static T? Try<T>(Func<T?> block)
    {
        try { return block(); }
        catch (Exception) { return default(T); }
    }

    /// <summary>Слияние отложенных дельт поверх сохраненного документа по порядку номеров;
    /// на первом пробеле слияние останавливается.</summary>
    private CopySnapshot Drain(CopySnapshot snap, ICopyReducer reducer)
    {
        var current = snap;
        // Drain relies on Deltas returning ascending seq order; the first number past have + 1
        // stops the merge.
        foreach (var delta in _store.Deltas(current.Scope, current.Domain, current.DocKey))
        {
            if (delta.Seq is not long dseq) continue;
            // A snapshot without a seq cannot accept ordered deltas, so they stay buffered.
            if (current.Seq is not long have) break;
            if (dseq <= have) continue;
            // Example: with seq 4 and buffered deltas 5, 6 and 8, the merge applies 5 and 6 and
            // stops at 8, which leaves the snapshot flagged.
            if (dseq != have + 1) break; // пробел
            var body = reducer.Reduce(current.Body, delta) ?? current.Body;
            current = current with { Body = body, Version = null, Seq = dseq };
        }
        // Оставшиеся в буфере дельты требуют пересинхронизации.
        if (current.Seq is long remain)
            _store.DropDeltas(current.Scope, current.Domain, current.DocKey, remain);
        // The flag is set exactly when deltas are still buffered after the drain stopped, that is,
        // when a gap blocked them.
        return current with { NeedsResnapshot = _store.Deltas(current.Scope, current.Domain, current.DocKey).Count > 0 };
    }

    /// <summary>Удаление устаревших записей с ограниченной частотой. Сбой удаления
    /// не прерывает сохранение.</summary>
    private void MaybePrune(long now)
    {
        // The first call always prunes. After that, pruning runs at most once per 600000 ms (10
        // minutes) of clock time.
        if (_lastPruneAtMs is long last && now - last < PruneThrottleMs) return;
        // The timestamp is set before pruning, so a failing Prune is also throttled rather than
        // retried on every save.
        _lastPruneAtMs = now;
        // The cutoff is now minus the retention period. With the default, anything last saved more
        // than 1209600000 ms (14 days) ago is removed.
        try { _store.Prune(now - _retentionMs, _maxDocs); }
        catch (Exception) { /* уборка повторится при следующем сохранении */ }
        // Sweep errors are swallowed so that they cannot fail the save that triggered them.
        Try<object?>(() => { _pinned?.Sweep(); return null; });
    }
}

/// <summary>Реализация <see cref="ILocalCopyStore"/> в памяти.</summary>
public sealed class MemoryLocalCopyStore : ILocalCopyStore
{
    private readonly object _lock = new();
    private readonly Dictionary<K, CopySnapshot> _snaps = new();

    /// <summary>Буфер упорядоченных дельт документа, по номеру.</summary>
    private readonly Dictionary<K, SortedDictionary<long, CopyDelta>> _buf = new();

    // Ключ документа.
    private readonly record struct K(string Scope, CopyDomain Domain, string DocKey);

    public CopySnapshot? Get(string scope, CopyDomain domain, string docKey)
    {
        lock (_lock) return _snaps.GetValueOrDefault(new K(scope, domain, docKey));
    }

    public void Put(CopySnapshot snapshot)
    {
        lock (_lock) _snaps[new K(snapshot.Scope, snapshot.Domain, snapshot.DocKey)] = snapshot;
    }

    public IReadOnlyList<CopyDelta> Deltas(string scope, CopyDomain domain, string docKey)
    {
        // A copy is returned, so callers may iterate it while the buffer changes.
        lock (_lock)
            return _buf.TryGetValue(new K(scope, domain, docKey), out var map)
                ? (IReadOnlyList<CopyDelta>)map.Values.ToArray()
                : Array.Empty<CopyDelta>();
    }

    public void PutDelta(string scope, CopyDomain domain, string docKey, CopyDelta delta)
    {
        if (delta.Seq is not long seq)
            throw new ArgumentException("в буфер попадают только упорядоченные дельты", nameof(delta));
        lock (_lock)
        {
            var key = new K(scope, domain, docKey);
            if (!_buf.TryGetValue(key, out var map)) _buf[key] = map = new SortedDictionary<long, CopyDelta>();
            // A second delta with the same number replaces the first.
            map[seq] = delta;
        }
    }

    // upTo == null — сброс всего буфера документа; иначе — дельт с номером не выше upTo.
    public void DropDeltas(string scope, CopyDomain domain, string docKey, long? upTo)
    {
        lock (_lock)
        {
            var key = new K(scope, domain, docKey);

            if (upTo is long u)
            {
                if (!_buf.TryGetValue(key, out var map)) return;
                // The keys are copied first because a SortedDictionary cannot be modified while it
                // is enumerated.
                foreach (var s in map.Keys.Where(s => s <= u).ToList()) map.Remove(s);
                if (map.Count == 0) _buf.Remove(key);
            }
            else
            {
                _buf.Remove(key);
            }
        }
    }

    public IReadOnlyList<string> Scopes()
    {
        lock (_lock)
            return _snaps.Keys.Select(k => k.Scope)
                .Concat(_buf.Keys.Select(k => k.Scope))
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal).ToList();
    }

    public void DeleteScope(string scope)
    {
        lock (_lock)
        {
            // Keys are collected before removal to avoid modifying the dictionary during
            // enumeration.
            foreach (var k in _snaps.Keys.Where(k => k.Scope == scope).ToList()) _snaps.Remove(k);
            foreach (var k in _buf.Keys.Where(k => k.Scope == scope).ToList()) _buf.Remove(k);
        }
    }

    public void DeleteAll()
    {
        lock (_lock)
        {
            _snaps.Clear();
            _buf.Clear();
        }
    }

    // Сначала по возрасту, затем сверх предела на область и домен — самые давние;
    // буферы дельт без снимка уходят вместе со снимками.
    public void Prune(long olderThanMs, int maxDocsPerDomain)
    {
        lock (_lock)
        {
            foreach (var (k, _) in _snaps.Where(kv => kv.Value.FetchedAtMs < olderThanMs).ToList())
                _snaps.Remove(k);

            foreach (var doc in _snaps.Values
                         .GroupBy(s => (s.Scope, s.Domain))
                         .SelectMany(g => g.OrderByDescending(s => s.FetchedAtMs).Skip(maxDocsPerDomain))
                         .ToList())
                _snaps.Remove(new K(doc.Scope, doc.Domain, doc.DocKey));

            // Buffers without a snapshot are removed here, including deltas that were waiting for
            // a first snapshot.
            foreach (var k in _buf.Keys.Where(k => !_snaps.ContainsKey(k)).ToList())
                _buf.Remove(k);
        }
    }
}
