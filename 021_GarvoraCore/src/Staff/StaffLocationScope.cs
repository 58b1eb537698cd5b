/*
 * Works out which locations the current user may see. ResolveAsync checks four sources in order.
 * First it returns the owner result when the owner id equals the user's sub. Next it reuses an
 * in-memory entry for the same sub that is less than two minutes old. Otherwise it fetches
 * /admin/staff/me with the id token and stores the result in memory and in the optional SwrCache;
 * if the fetch fails, it falls back to either of those. Every outcome of ResolveAsync passes
 * through Remember, so Last and LastFailed describe the latest call, and EmptyReason reads them to
 * explain an empty list. PeekAsync makes no HTTP call.
 */
using Garvora.Core.Cache;
using Garvora.Core.Session;

namespace Garvora.Core.Staff;

public interface IStaffLocationScope
{
    Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default);

    Task<StaffLocationAccess> PeekAsync(CancellationToken ct = default);

    StaffLocationAccess? Last { get; }

    bool LastFailed { get; }
}

public enum StaffLocationsEmpty
{
    None,

    NotAssigned,

    Unavailable,
}

public static class StaffLocationScopes
{
    /// <summary>
    /// An empty list gets NotAssigned when the last access was a restricted staff one, which
    /// includes an allowed list of zero entries (for example, scope ["a"] intersected with ids
    /// ["b"]). It gets Unavailable only when the last resolve failed with nothing recovered.
    /// </summary>
    public static StaffLocationsEmpty EmptyReason(this IStaffLocationScope scope, int count)
    {
        if (count > 0 || scope is null) return StaffLocationsEmpty.None;
        var access = scope.Last;
        if (access is { IsStaff: true, Restricted: true }) return StaffLocationsEmpty.NotAssigned;
        // A failure that fell back to stale access was remembered with failed=false, so it yields
        // None here.
        return scope.LastFailed && scope.Last is null ? StaffLocationsEmpty.Unavailable : StaffLocationsEmpty.None;
    }

    public static IStaffLocationScope Fixed(StaffLocationAccess access) => new FixedScope(access);
    /// <summary>
    /// Returns the same preset access on every call and never reports a failure.
    /// </summary>
    private sealed class FixedScope : IStaffLocationScope
    {
        #region Поля
        private StaffLocationAccess _staffLocation;
        #endregion

        public FixedScope(StaffLocationAccess access)
        {
            _staffLocation = access;
        }

        public Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default) => Task.FromResult(_staffLocation);

        public Task<StaffLocationAccess> PeekAsync(CancellationToken ct = default) => Task.FromResult(_staffLocation);

        public StaffLocationAccess Last => _staffLocation;
        public bool LastFailed => false;
    }
}

public sealed class StaffLocationScope(
        ISessionProviding sessions, StaffLocationScope.HttpGet get, SwrCache? cache = null, TimeProvider? time = null) : IStaffLocationScope
{
    /// <summary>
    /// Limits only the memory hit in ResolveAsync; Cached ignores age, so older entries still serve
    /// PeekAsync and failure fallback.
    /// </summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(2);
    #region Вложенные типы

    public delegate Task<(int Status, string Body)> HttpGet(string url, string? bearer, CancellationToken ct);
    #endregion
    #region Константы
    public const string Path = "/admin/staff/me";
    #endregion
    #region Поля
    /// <summary>
    /// Written only by Remember; Last and LastFailed read it under _lock.
    /// </summary>
    private (string? Sub, StaffLocationAccess? Access, bool Failed) _last;
    private readonly SwrCache? _cache = cache;
    private readonly HttpGet _get = get;
    private readonly ISessionProviding _sessions = sessions;
    private readonly object _lock = new();
    /// <summary>
    /// Holds a single entry for the last successful fetch and the sub it belongs to; resolving
    /// another sub replaces it.
    /// </summary>
    private (string Owner, StaffLocationAccess Access, DateTimeOffset At)? _mem;
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    #endregion

    public StaffLocationAccess? Last
    {
        get { lock (_lock) return _last.Access; }
    }

    /// <summary>
    /// Raised on the owner path with role "owner" and after each successful fetch with the role
    /// key, but not on memory hits or fallbacks.
    /// </summary>
    public event Action<string, string?, IReadOnlyList<string>?>? Observed;

    public bool LastFailed
    {
        get { lock (_lock) return _last.Failed; }
    }

    /// <summary>
    /// Keyed per user, so sub "u1" gives "api:staff-me/u1" and cached bodies never cross users.
    /// </summary>
    public static string CacheKey(string sub) => "api:staff-me/" + sub;

    public async Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default)
    {
        var sub = await _sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);
        // The owner result is returned before the memory check and is never stored in _mem.
        if (await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false) == sub)
        {
            Notify(sub, "owner", null);
            return Remember(sub, StaffLocationAccess.Owner, false);
        }
        lock (_lock)
        {
            // The age check is strict, so an entry fetched 90 s ago is reused and one fetched 120
            // s ago is refetched.
            if (_mem is { Owner: var o, Access: var a, At: var at } && o == sub &&
                _time.GetUtcNow() - at < FreshFor)
                return Remember(sub, a, false);
        }
        try
        {
            var id = await _sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
            var (status, body) = await _get(_sessions.Brand.ApiBase + Path, id, ct).ConfigureAwait(false);
            // A non-2xx status is handled by the same catch as a transport error, so it also gets
            // the cache fallback.
            if (status is < 200 or >= 300)
                throw new StaffScopeUnavailableException($"GET {Path} -> HTTP {status}");
            var me = StaffMe.Parse(body);
            var access = StaffLocationAccess.Of(me);
            // Memory is set before Notify and Put, so if Put throws, the catch still finds this
            // fresh access through Cached.
            lock (_lock) _mem = (sub, access, _time.GetUtcNow());
            Notify(sub, me.RoleKey, access.Allowed);
            // The raw body is cached and parsed again by Cached when needed.
            _cache?.Put(CacheKey(sub), body);
            return Remember(sub, access, false);
        }
        // Отмена вызывающим пробрасывается как есть; прочие сбои отдают кэш или падают.
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The stale access is remembered with failed=false, so LastFailed stays false.
            if (Cached(sub) is { } stale) return Remember(sub, stale, false);
            // Clears Last and marks the failure, which EmptyReason reports as Unavailable.
            Remember(sub, null, true);
            // A status error is rethrown as is; any other error is wrapped and kept as the inner
            // exception.
            throw error as StaffScopeUnavailableException ??
                  new StaffScopeUnavailableException($"GET {Path}: {error.Message}", error);
        }
    }

    /// <summary>
    /// Does not update Last or _mem, and gives null when nothing is held for a staff user.
    /// </summary>
    public async Task<StaffLocationAccess> PeekAsync(CancellationToken ct = default)
    {
        var sub = await _sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);
        return await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false) == sub
            ? StaffLocationAccess.Owner : Cached(sub);
    }

    private void Notify(string sub, string? role, IReadOnlyList<string>? allowed)
    {
        // A throwing subscriber cannot break ResolveAsync.
        try { Observed?.Invoke(sub, role, allowed); } catch (Exception) { }
    }

    private StaffLocationAccess? Cached(string sub)
    {
        // A memory entry for the same sub wins over the SwrCache body, whatever its age.
        lock (_lock)
            if (_mem is { Owner: var o, Access: var a } && o == sub) return a;
        if (_cache?.Peek(CacheKey(sub)) is not { } body) return null;
        // A non-object body also raises JsonException in Parse, so it yields null here.
        try { return StaffLocationAccess.Of(StaffMe.Parse(body)); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private StaffLocationAccess? Remember(string sub, StaffLocationAccess? access, bool failed)
    {
        // Returns the access so callers can remember and return in one expression.
        lock (_lock) _last = (sub, access, failed);
        return access;
    }
}
