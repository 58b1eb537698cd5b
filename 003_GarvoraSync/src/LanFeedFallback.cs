/*
 * Races a cloud fetch against a slow-request delay and, when the cloud fails or is too slow,
 * substitutes the best LAN feed snapshot, returning its orders merged into one JSON object keyed
 * by orderId. A shared lock guards the current source and the time of the last cloud success.
 * While on cloud, a snapshot must have an AsOfMs (or ReceivedAtMs) strictly later than that
 * success time; once bridging, any snapshot is accepted. NewerBridgeText lets a caller poll for a
 * different snapshot while bridging, and SourceChanged fires whenever the recorded source changes.
 */
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>当前保留的 LAN 同步来源。</summary>
/// <param name="Bridge">LAN 是否正在覆盖云。</param>
/// <param name="Name">主站名。</param>
/// <param name="AsOfMs">主站适用的云版本。</param>
/// <param name="CloudReachable">主站当前访问云的诊断状态。</param>
/// <param name="Tag">快照身份,避免不同时间戳但相同 asOf 的快照被全部拒绝。</param>
/// <param name="Included">主站 AsOfMs 内已经包含的 ord_。</param>
public sealed record LanFeedSource(
    bool Bridge,
    string? Name,
    long? AsOfMs,
    bool CloudReachable,
    string? Tag,
    IReadOnlySet<string>? Included)
{
    /// <summary>
    /// The non-bridge default; record equality lets Set compare it with the current source to
    /// decide whether to raise SourceChanged.
    /// </summary>
    public static readonly LanFeedSource Cloud = new(false, null, null, false, null, null);
}

/// <summary>
/// 云请求失败或超过慢请求阈值后,改用本机 LAN sibling 主站的最佳 pool。
/// 只允许新快照覆盖（AsOfMs &gt; 云成功基线）,不互相越过。
/// </summary>
public sealed class LanFeedFallback
{
    /// <summary>云请求必须在此内返回,否则用 LAN。</summary>
    public const long CloudSlowMs = 1500;

    private readonly Func<LanFeedSnapshot?> _feed;
    private readonly Func<long> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly long _slowMs;
    private readonly object _lock = new();
    private LanFeedSource _source = LanFeedSource.Cloud;
    /// <summary>
    /// Unix-millisecond time of the last successful cloud fetch; null when a fetch failed or ran
    /// slow without a usable snapshot, which lifts the freshness bar in Candidate.
    /// </summary>
    private long? _cloudOkAt;

    public LanFeedFallback(
        Func<LanFeedSnapshot?> feed,
        Func<long>? now = null,
        long slowMs = CloudSlowMs,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _feed = feed;
        _slowMs = slowMs;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? Task.Delay;
    }

    public LanFeedSource Source
    {
        get { lock (_lock) return _source; }
    }

    public event Action<LanFeedSource>? SourceChanged;

    /// <summary>云优先;>阈值或失败时用更新版 LAN 快照,都没有则沿用原始云结果。</summary>
    public async Task<string> FetchAsync(Func<CancellationToken, Task<string>> cloud, CancellationToken ct = default)
    {
        using var cloudCt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task<string> cloudTask;
        // A synchronous throw from the delegate becomes a faulted task, so the race and the error
        // paths below handle it the same way.
        try { cloudTask = cloud(cloudCt.Token); }
        catch (Exception ex) { cloudTask = Task.FromException<string>(ex); }

        // Whichever finishes first picks the path: with the default 1500 ms a reply at 1200 ms is
        // returned directly, while one at 1800 ms falls through to the LAN check.
        var first = await Task.WhenAny(cloudTask, _delay(TimeSpan.FromMilliseconds(_slowMs), ct)).ConfigureAwait(false);
        var fast = ReferenceEquals(first, cloudTask);
        if (fast)
        {
            try
            {
                var raw = await cloudTask.ConfigureAwait(false);
                lock (_lock) { _cloudOkAt = _now(); _source = LanFeedSource.Cloud; }
                return raw;
            }
            catch (Exception ex)
            {
                var snap = Candidate();
                // Candidate above still compared against the previous success time; clearing it
                // afterwards lets later calls accept any snapshot.
                lock (_lock) { _cloudOkAt = null; }
                if (snap != null) return UseBridge(snap);
                throw new OngoingHttpException(OngoingFeedMaps.AnyToken(OngoingFailures.CloudUnreachable, ex));
            }
        }

        // Observes the abandoned cloud task's exception so a later fault does not go unobserved.
        _ = cloudTask.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
        var snap2 = Candidate();
        // For example, after a cloud success at 10000, a snapshot with AsOfMs 9000 is rejected
        // here unless the source is already bridging.
        if (snap2 != null && (_source.Bridge || !_cloudOkAt.HasValue || (snap2.Meta.AsOfMs ?? snap2.ReceivedAtMs) > _cloudOkAt.Value))
        {
            // Cancels only the linked token, so the in-flight cloud request stops while the
            // caller's token is untouched.
            cloudCt.Cancel();
            return UseBridge(snap2);
        }
        // With no usable snapshot the slow cloud result is still awaited, with its token left
        // live.
        lock (_lock) _cloudOkAt = null;
        try { return await cloudTask.ConfigureAwait(false); }
        catch (Exception ex) { throw new OngoingHttpException(OngoingFeedMaps.AnyToken(OngoingFailures.CloudUnreachable, ex)); }
    }

    /// <summary>正在用 LAN 接力时,若有不同于当前显示的新快照则采用并返回其文本。无则 null。</summary>
    public string? NewerBridgeText()
    {
        var snap = Candidate();
        if (snap == null) return null;
        lock (_lock)
            if ((_source.Bridge && _source.Tag == snap.Tag) || !_source.Bridge) return null;
        return UseBridge(snap);
    }

    public static string Aggregate(IReadOnlyList<JsonObject> orders)
    {
        var result = new JsonObject();
        foreach (var o in orders)
            if (o["orderId"] is JsonValue v && v.TryGetValue<string>(out var id) && id.Length > 0 && !result.ContainsKey(id))
                result[id] = o.DeepClone();
        return result.ToJsonString();
    }

    /// <summary>可采用的最佳 LAN 快照（非阻塞、无副作用）。拿过云则必须 AsOf 严格更新。</summary>
    private LanFeedSnapshot? Candidate()
    {
        LanFeedSnapshot? snap;
        // Any exception from the feed counts as no snapshot.
        try { snap = _feed(); } catch { return null; }
        if (snap == null) return null;
        var a = snap.Meta.AsOfMs ?? snap.ReceivedAtMs;
        lock (_lock)
        {
            if (_source.Bridge) return snap;
            // For example, a cloud success at 5000 rejects AsOf 5000 but accepts 5001.
            if (_cloudOkAt is { } c && a <= c) return null;
            return snap;
        }
    }

    private string UseBridge(LanFeedSnapshot snap)
    {
        var name = string.IsNullOrWhiteSpace(snap.Meta.Name) ? snap.FromNode : snap.Meta.Name;
        Set(new LanFeedSource(true, name, snap.Meta.AsOfMs ?? snap.ReceivedAtMs,
            snap.Meta.CloudReachable, snap.Tag, snap.Meta.IncludedOperationIds));
        return Aggregate(snap.Orders);
    }

    private void Set(LanFeedSource next)
    {
        bool changed;
        lock (_lock) { changed = _source != next; _source = next; }
        // The handler runs after the lock is released, so a slow handler does not block other
        // callers.
        if (changed) SourceChanged?.Invoke(next);
    }
}
