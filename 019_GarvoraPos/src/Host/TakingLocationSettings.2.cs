using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

/// Location-profile snapshots: the void policy (its `posVoidControl`), the return-reason presets
/// (its `returnReasons`) and the loyalty-claim settings (its `loyalty`). Keeps the per-location
/// blobs the order carrier cannot: the void-policy snapshot the void gate reads, and the preset
/// list the return sheet offers (empty while the location loads or is unreadable).
/// Best-effort and read-only: a location whose blob is unreadable has no entry and its gate
/// fails CLOSED.
public sealed class TakingLocationSettings
{
    private readonly Func<CancellationToken, Task<string>> _ownerId;
    private readonly Func<string, CancellationToken, Task<string>> _read;
    private readonly Action<Exception>? _onError;
    private readonly TimeProvider _time;
    /// <summary>
    /// Ordinal keys: location ids that differ only in case are cached as separate locations.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _loaded = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Task> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// The time of the last failed load per location; cleared on the next successful one.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _failedAt = new(StringComparer.Ordinal);

    /// How long a failed load suppresses retries (see `_failedAt`).
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    public TakingLocationSettings(
        Func<CancellationToken, Task<string>> ownerId,
        Func<string, CancellationToken, Task<string>> read,
        Action<Exception>? onError = null,
        TimeProvider? time = null)
    {
        _ownerId = ownerId;
        _read = read;
        _onError = onError;
        // An injectable clock lets the RetryAfter window be driven without real waiting.
        _time = time ?? TimeProvider.System;
    }

    /// The location's one-per-location settings object (`payload = { settings: {...} }`).
    public static string KeyOf(string ownerId, string locationId) =>
        $"users/{ownerId}/locations/{locationId}/profile.location.json";

    /// The one PARSE of this object: the void policy, the return-reason presets and the loyalty
    /// settings are sibling keys under the same `settings` object, so they are read out TOGETHER
    /// here — fail-closed per key, and an unreadable blob parses as an all-off policy with no
    /// presets.
    public static Entry Parse(string? raw)
    {
        JsonNode? settings = null;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // A blob with no `settings` key leaves `settings` null, so every slice falls to its
            // fail-closed default.
            try { settings = JsonNode.Parse(raw)?["settings"]; }
            catch (JsonException) { /* malformed — caller's fallback policy (gate fails closed) */ }
        }
        return new Entry(
            PosVoidPolicy.Of(settings?["posVoidControl"]),
            ReturnReasons.Parse(settings?["returnReasons"]),
            LoyaltyClaimConfig.Of(settings?["loyalty"]));
    }

    /// The location's void policy: fails closed to an all-off policy while the location is not loaded.
    public PosVoidPolicy PolicyOf(string? locationId) =>
        _loaded.TryGetValue(locationId ?? "", out var e) ? e.VoidPolicy : new PosVoidPolicy(false, false, false);

    /// The location's OWN return-reason presets (`settings.returnReasons`): empty when the
    /// location has none or its blob is unreadable.
    public IReadOnlyList<ReturnReasonDef> ReasonsOf(string? locationId) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var e)
            ? e.ReturnReasons
            : [];

    /// The location's loyalty-claim settings: the profile's parsed `settings.loyalty`
    /// when readable, else `Disabled` — so a bill with no readable profile never offers a claim.
    public LoyaltyClaimConfig LoyaltyOf(string? locationId) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var e) && e.Loyalty is not null
            ? e.Loyalty
            : LoyaltyClaimConfig.Disabled;

    /// True once a location's settings have been read — a location whose blob is unreadable
    /// keeps its fail-closed policy and no presets, so its void buttons stay hidden.
    public bool IsLoaded(string? locationId) => locationId is not null && _loaded.ContainsKey(locationId);

    /// Idempotent fetch-and-store for one location: a no-op once cached, unwarmable before the
    /// owner id is known, coalesced when several operations warm concurrently (one in flight per
    /// location), and suppressed for `RetryAfter` after a failure (read `_failedAt`) so an
    /// unwarmable location cannot retry on every void gate. A transient failure is retried once
    /// the window has passed.
    public Task WarmAsync(string? locationId, CancellationToken ct = default)
    {
        // Once an entry exists it is never re-read, so later edits to the profile are not picked
        // up by this instance.
        if (string.IsNullOrWhiteSpace(locationId) || _loaded.ContainsKey(locationId))
            return Task.CompletedTask;
        // Example: a failure at 12:00:00 makes warms at 12:00:20 return at once; the first warm at
        // or after 12:00:30 loads again.
        if (_failedAt.TryGetValue(locationId, out var failedAt) && _time.GetUtcNow() - failedAt < RetryAfter)
            return Task.CompletedTask;
        // Concurrent warms share one task, and that task runs with the first caller's token, so
        // cancelling that caller cancels the shared load.
        return _inFlight.GetOrAdd(locationId, id => LoadAsync(id, ct));
    }

    private async Task LoadAsync(string locationId, CancellationToken ct)
    {
        // Yields so LoadAsync returns its task to GetOrAdd before the `finally` removes the key.
        // Without it, a load that completes synchronously would remove the key before it was
        // added, leaving a finished task in `_inFlight` that would block every later warm of that
        // location.
        await Task.Yield();
        try
        {
            var ownerId = await _ownerId(ct).ConfigureAwait(false);
            // No owner id yet: returns without recording a failure, so the next warm tries again
            // straight away.
            if (string.IsNullOrEmpty(ownerId)) return;
            var raw = await _read(KeyOf(ownerId, locationId), ct).ConfigureAwait(false);
            // The entry is stored before the failure mark is cleared, so no reader sees the
            // location both unloaded and unsuppressed.
            _loaded[locationId] = Parse(raw);
            // Cancellation skips the catch, so no failure is recorded and the next warm retries at
            // once.
            _failedAt.TryRemove(locationId, out _);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _failedAt[locationId] = _time.GetUtcNow(); _onError?.Invoke(ex); }
        finally { _inFlight.TryRemove(locationId, out _); }
    }

    /// One parse of the location's settings object, holding every consumer's slice of it.
    public sealed record Entry(
        PosVoidPolicy VoidPolicy,
        IReadOnlyList<ReturnReasonDef> ReturnReasons,
        LoyaltyClaimConfig? Loyalty = null);
}
