namespace Garvora.Orders.Logic;

/// <summary>The WS transport's list-render policy — pure so each decision is testable
/// without a client.</summary>
public static class WsList
{
    /// <summary>A notification inside this window of the last /orders read reuses
    /// that read's body.</summary>
    public const long CoalesceWindowMs = 400;

    /// <summary>A /orders/{id} fetch that comes back WITHOUT the order retries once
    /// after this long; a second miss reports OutOfScope.</summary>
    public const long RetryAfterMs = 3500;

    /// <summary>Classify a post-notify /orders/{id}.</summary>
    public static WsListMiss Miss(string? orderId, bool found, bool retry)
    {
        // A notification without an order id has nothing to look up and counts as present.
        if (orderId is null || found) return WsListMiss.Present;
        return retry ? WsListMiss.OutOfScope : WsListMiss.RetryLater;
    }
}

/// <summary>Read body coalescing. A notify that arrived no later than the start of the
/// last read reuses that read's body — a completion under N dishes is one notify per
/// dish, and one read per dish trampled the server.</summary>
public sealed class WsListCoalescer<T>
{
    long windowMs;
    Func<CancellationToken, Task<T>> fetch;
    readonly Func<long> _clock;
    readonly Func<long, CancellationToken, Task> _delay;
    long _startedAt = long.MinValue;
    (T Body, Exception? Error)? _last;

    public WsListCoalescer(
        long windowMs,
        Func<CancellationToken, Task<T>> fetch,
        Func<long>? clock = null,
        Func<long, CancellationToken, Task>? delay = null)
    {
        this.windowMs = windowMs;
        this.fetch = fetch;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));
    }

    public async Task<(T? Body, Exception? Error)> FetchForAsync(long arrivedAt, CancellationToken ct = default)
    {
        /* Reuse only a read that STARTED at or after this notification arrived —
         * a read that began a moment before it may have read the server's
         * pre-notification table. */
        if (_last is { } last && _startedAt >= arrivedAt) return last;
        /* Then the settle wait, so a notification burst gathers into one read. */
        await _delay(windowMs, ct).ConfigureAwait(false);
        // The start is stamped after the settle wait, so notifications that arrive during the wait
        // are covered by this read.
        _startedAt = _clock();
        try
        {
            var body = await fetch(ct).ConfigureAwait(false);
            _last = (body, null);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _last = (default, e);
        }
        // Callers waiting on the same earlier read get the stored error too, not a retry.
        return _last.Value;
    }
}

/// <summary>Gates the writer-trust re-check: only while the trust is still unproven,
/// and at most once per window.</summary>
public sealed class WriterTrustRecheck
{
    long minIntervalMs;
    readonly Lock _lock = new();
    long? _lastAt;

    public WriterTrustRecheck(long minIntervalMs = 60_000) => this.minIntervalMs = minIntervalMs;

    public bool ShouldRecheck(Garvora.Auth.Aws.WriterTrust? trust, long nowMs)
    {
        using var _ = _lock.EnterScope();
        if (trust != Garvora.Auth.Aws.WriterTrust.StaffUntrusted) return false;
        // The window is measured from the last granted recheck, not from the last request.
        if (_lastAt is { } last && nowMs - last < minIntervalMs) return false;
        _lastAt = nowMs;
        return true;
    }
}
