using System.Text.Json;
using Garvora.Core.Cache;
using Garvora.Core.Session;

namespace Garvora.Core.Staff;

/// <summary>The one live source of the session's location view.</summary>
/// <remarks>
/// It asks the server. When the server cannot be reached it falls back to the last answer this
/// session received; with none to fall back on, the failure is reported instead of an invented
/// answer.
/// </remarks>
public sealed class StaffLocationScope : IStaffLocationScope
{
    /// <summary>The endpoint, relative to the API base.</summary>
    public const string Path = "/admin/staff/me";

    /// <summary>
    /// How long a remembered verdict is trusted WITHOUT asking again.
    ///
    /// A narrowing change — a fresh assignment, a dismissal — cannot take effect until this
    /// elapses, so it is bounded, and kept short.
    /// </summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(2);

    private readonly ISessionProviding _sessions;
    private readonly HttpGet _get;
    private readonly SwrCache? _cache;
    private readonly TimeProvider _time;

    /// <summary>The durable cache key for a session's last <c>/admin/staff/me</c> reply.</summary>
    public static string CacheKey(string sub) => $"api:staff-me/{sub}";

    /// <summary>Delegate wrapping <c>GET {path}</c> with a bearer; returns (status, body).</summary>
    /// <param name="url">The backend endpoint.</param>
    /// <param name="bearer">The bearer token.</param>
    /// <param name="ct">A cancellation token.</param>
    public delegate Task<(int status, string body)> HttpGet(
        string url, string bearer, CancellationToken ct);

    /// <summary>
    /// The time provider is injectable so the freshness window can be driven by a fake clock; it
    /// defaults to the system clock.
    /// </summary>
    public StaffLocationScope(
        ISessionProviding sessions, HttpGet get, SwrCache? cache = null, TimeProvider? time = null)
    {
        _sessions = sessions;
        _get      = get;
        _cache    = cache;
        _time     = time ?? TimeProvider.System;
    }

    // The last live answer, keyed by the session it was made for, with the time it was made.
    private (string sub, StaffLocationAccess access, DateTimeOffset at)? _mem;

    // The last determination and whether it failed, for screens that render synchronously.
    private (string sub, StaffLocationAccess? access, bool failed) _last;

    // Guards _mem and _last.
    private readonly object _lock = new();

    /// <summary>The access as last determined; <c>null</c> when nothing is known.</summary>
    public StaffLocationAccess? Last
    {
        get { lock (_lock) return _last.access; }
    }

    /// <summary>Whether the last determination failed with nothing to fall back on.</summary>
    public bool LastFailed
    {
        get { lock (_lock) return _last.failed; }
    }

    /// <summary>
    /// Ask the backend which locations this session may see. An owner is answered without
    /// asking, a fresh answer for the same session is reused, and a failed request falls back
    /// to the last known answer before giving up.
    /// </summary>
    /// <exception cref="StaffScopeUnavailableException">
    /// The backend could not answer and nothing is known for this session.
    /// </exception>
    public async Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default)
    {
        // Every cached answer is tied to this sub, so a switched account never reuses another
        // person's view.
        string sub = await _sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);

        // Two things can answer this without asking the server: the session is the OWNER (an
        // owner is never scoped), or a recent answer for this exact session is still inside its
        // validity window.
        if (await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false) == sub)
            return Remember(sub, StaffLocationAccess.Owner, false)!;
        lock (_lock)
        {
            // The window is strict: an answer exactly FreshFor old, 2 minutes, is treated as stale
            // and re-asked.
            if (_mem is var m && m?.sub == sub && _time.GetUtcNow() - m.Value.at < FreshFor)
                return Remember(sub, m.Value.access, false)!;
        }

        // Only a successful parse updates _mem and the durable cache, so a malformed or non-2xx
        // reply never overwrites the last good answer.
        try
        {
            string? bearer = await _sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
            (int status, string body) = await _get($"{_sessions.Brand.ApiBase}{Path}", bearer!, ct).ConfigureAwait(false);
            // Any status outside 200–299 is a failure, including redirects, and goes to the
            // fallback path below.
            if (status is < 200 or >= 300)
                throw new StaffScopeUnavailableException($"GET {Path} -> HTTP {status}");
            StaffLocationAccess access = StaffLocationAccess.Of(StaffMe.Parse(body));
            // The fresh answer is stored before the durable copy, so Cached prefers it even if the
            // cache write is skipped.
            lock (_lock) _mem = (sub, access, _time.GetUtcNow());
            // The raw body is cached rather than the projection, so a later read reparses it with
            // the same rules.
            _cache?.Put(CacheKey(sub), body);
            return Remember(sub, access, false)!;
        }
        catch (Exception e) when (e is not OperationCanceledException
            || !ct.IsCancellationRequested)
        {
            // Fall back to what this session last knew; with nothing known, report the failure.
            if (Cached(sub) is { } cached) return Remember(sub, cached, false)!;
            // Recording a failure clears Last to null, which is what lets EmptyReason report
            // Unavailable.
            Remember(sub, null, true);
            // Caller cancellation is excluded by the filter and propagates unchanged; a
            // cancellation not requested by ct, such as a timeout, is treated as a network
            // failure.
            throw e as StaffScopeUnavailableException
                  ?? new StaffScopeUnavailableException($"GET {Path}: {e.Message}", e);
        }
    }

    /// <summary>
    /// The last known access for this session without a network request; <c>null</c> when
    /// nothing is known yet.
    /// </summary>
    public async Task<StaffLocationAccess> PeekAsync(CancellationToken ct = default)
    {
        string sub = await _sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);
        // Owners need no stored answer, so a peek never returns null for them.
        if (await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false) == sub) return StaffLocationAccess.Owner;
        // Unlike ResolveAsync, a peek does not update Last or LastFailed and ignores the freshness
        // window.
        return Cached(sub);
    }

    /// <summary>Last full determination for this sub only — never another session's.</summary>
    private StaffLocationAccess? Cached(string sub)
    {
        // This session's last live answer first, then the durable copy of its last reply.
        lock (_lock)
            if (_mem is var m && m?.sub == sub)
                return m.Value.access;
        // Without a durable cache, only this run's in-memory answer can serve as a fallback.
        string? cached = _cache?.Peek(CacheKey(sub));
        if (cached == null) return null;
        // A stored copy that no longer parses counts as nothing known, not as a failure.
        try { return StaffLocationAccess.Of(StaffMe.Parse(cached)); } catch (JsonException) { return null; }
    }

    /// <summary>Record the determination for <see cref="Last"/> and <see cref="LastFailed"/>.</summary>
    private StaffLocationAccess? Remember(string sub, StaffLocationAccess? access, bool failed)
    {
        lock (_lock)
            _last = (sub, access, failed);
        return access;
    }
}
