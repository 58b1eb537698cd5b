using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>The copy behind one <see cref="ISessionProviding"/>. It resolves the live credential on each
/// call, so signing in and switching account land in the right scope without the caller doing anything.
/// It never throws: an error reads as a miss and is logged, so the copy can never break the thing it
/// speeds up.
/// <para><b>Sharing is one switch, not a second copy.</b> Off (the default), every file lives in its
/// host's own scope. On, the <see cref="StationDomains"/> live in a branch scope instead. The switch is
/// <see cref="SharedStation"/>.</para></summary>
public sealed class SessionLocalCopy : ILocalCopyPort
{
    private readonly Func<ValueTask<CacheIdentity>> _identityOf;
    private readonly ICoreLog _log;

    /// <summary>
    /// A null log becomes the no-op logger, so the guards below can always log without a null
    /// check. The identity is a delegate, resolved again on every call and never captured here.
    /// </summary>
    public SessionLocalCopy(LocalCopy copy, Func<ValueTask<CacheIdentity>> identityOf, ICoreLog? log = null) { _identityOf = identityOf; _log = log ?? NullCoreLog.Instance; Copy = copy; }
    public SessionLocalCopy(LocalCopy copy, ISessionProviding sessions, ICoreLog? log = null) : this(copy, () => CacheIdentity.CurrentAsync(sessions), log) { }

    public LocalCopy Copy { get; }

    /// <inheritdoc cref="ILocalCopyPort.KeepOtherScopes"/>
    public bool KeepOtherScopes { get; init; }

    /// <summary>The shared-station switch — see <see cref="SessionLocalCopy"/>. Off: every file is per
    /// host. On: the <see cref="StationDomains"/> are per branch. Property-only, so hosts stay
    /// config-opaque.</summary>
    public bool SharedStation { get; init; }

    /// <summary>Which branches this session permits, applied to a location id (<c>null</c> permits any).
    /// Reads and writes of a location it refuses are cache misses. In shared mode it also filters which
    /// branch working sets this session reports.</summary>
    public Func<string, bool>? PermitsLocation { get; init; }

    /// <summary>What sharing means per domain: the catalogue, the table plan, the profile and the stock
    /// counter are one per branch; everything else stays per host.</summary>
    public static bool StationDomains(CopyDomain d) => d is CopyDomain.Catalog or CopyDomain.Tables or CopyDomain.Profile or CopyDomain.Stock;

    /// <summary>The scope a match addresses under this identity. A location the permit test refuses
    /// classifies to <c>null</c>, a consistent miss. Shared: <see cref="StationDomains"/> live in the
    /// station scope, everything else keeps its per-host scope.</summary>
    public CopyScope? ScopeFor(CacheIdentity id, CopyDomains.Match m)
    {
        // Only a match that carries a location id can be refused. A match without one, or a
        // session with no permit test, always gets a scope.
        if (m.LocationId is { } loc && PermitsLocation is { } permits && !Permits(permits, loc)) return null;
        return SharedStation && StationDomains(m.Domain)
            ? CopyScope.Station(id, m.LocationId)
            : CopyScope.Of(id, m.LocationId);
    }

    /// <summary>The containing app's own permission test, guarded like the port: a throwing predicate is
    /// a miss, never a crashed scope decision in a write path.</summary>
    private static bool Permits(Func<string, bool> permits, string loc)
    { try { return permits(loc); } catch (Exception) { return false; } }

    public async Task OnFetchedAsync(string key, string text, CancellationToken ct = default)
    {
        // This runs before identity is resolved, so a body that is not JSON-shaped costs no
        // session lookup and is never stored.
        if (!LooksLikeJson(text)) return;
        var r = await RouteAsync(key).ConfigureAwait(false);
        if (r is null) return;
        // A store fault is logged and dropped, so the caller's fetch still succeeds.
        Guard("save", () => Copy.Save(r.Value.Scope, r.Value.Match.Domain, key, text));
    }

    public async Task OnMissingAsync(string key, CancellationToken ct = default)
    {
        var r = await RouteAsync(key).ConfigureAwait(false);
        if (r is null) return;
        Guard("saveMissing", () => Copy.SaveMissing(r.Value.Scope, r.Value.Match.Domain, key));
    }

    public async Task<CopyEntry?> PeekAsync(string key, CancellationToken ct = default)
    {
        var r = await RouteAsync(key).ConfigureAwait(false);
        return r is null ? null : Entry(r.Value, key);
    }

    /// <summary>
    /// This is the synchronous read: it serves a hit only when the identity is already resolved and
    /// never blocks waiting for one.
    /// </summary>
    public CopyEntry? Peek(string key)
    {
        var m = CopyDomains.Classify(key);
        if (m is null) return null;
        ValueTask<CacheIdentity> t;
        // A resolver that throws synchronously is a miss, the same as one that faults later.
        try { t = _identityOf(); } catch (Exception) { return null; }
        // A pending identity is a miss here. It is still handed to Observe so the ValueTask is
        // awaited exactly once.
        if (!t.IsCompletedSuccessfully) { Observe(t); return null; }
        // A completed but null identity means no signed-in account, which is a miss.
        var scope = t.Result is { } id ? ScopeFor(id, m) : null;
        return scope is null ? null : Entry((scope, m), key);
    }

    public async Task<DeltaOutcome?> ApplyDeltaAsync(string key, CopyDelta delta)
    {
        var r = await RouteAsync(key).ConfigureAwait(false);
        // If the store faults, Guard returns null, which the caller cannot tell apart from an
        // unrouted key.
        return r is null ? null : Guard<DeltaOutcome?>("delta", () => Copy.ApplyDelta(r.Value.Scope, r.Value.Match.Domain, key, delta));
    }

    /// <summary>This session's working sets: those in its own scope, and in shared mode the station sets
    /// this session may report (see <see cref="StationPermitted"/>). Sets without a status are skipped.</summary>
    public async Task<IReadOnlyList<WorkingSetStatus>> WorkingSetsAsync()
    {
        var id = await IdentityAsync().ConfigureAwait(false);
        if (id is null) return Array.Empty<WorkingSetStatus>();
        // The whole listing is guarded, so a fault in any scope yields an empty list rather than a
        // partial one.
        return Guard("workingSet", () =>
        {
            var mine = Copy.WorkingSetScopes(id.Key());
            var shared = SharedStation ? Copy.WorkingSetScopes(id.StationIdentity).Where(s => StationPermitted(id, s)) : Array.Empty<string>();
            // Scopes whose status is null are dropped by OfType.
            return mine.Concat(shared).Select(s => Copy.WorkingSetStatusOf(new(s))).OfType<WorkingSetStatus>().ToList();
        }) ?? [];
    }

    public async Task BindCurrentAsync()
    {
        // When other scopes are kept, Copy.Bind is never called.
        if (KeepOtherScopes) return;
        var id = await IdentityAsync().ConfigureAwait(false);
        if (id is not null) Guard("bind", () => Copy.Bind(id.Key()));
    }

    /// <summary>Is this shared-mode working set the current session's to report. The station scope itself
    /// always is. A branch scope below it must belong to <b>this session's station</b>, and the permit
    /// test must still admit its branch.</summary>
    private bool StationPermitted(CacheIdentity id, string scope)
    {
        // The ':' keeps sibling stations apart. For station "s1", the scope "s12:x" does not start
        // with "s1:" and is not "s1", so it is refused.
        var prefix = id.StationIdentity + ":";
        if (!scope.StartsWith(prefix, StringComparison.Ordinal)) return scope == id.StationIdentity;
        var permits = PermitsLocation;
        // The rest after the prefix is the location id. For "s1:b7", the permit test sees "b7".
        return permits is null || Permits(permits, scope[prefix.Length..]);
    }

    /// <summary>A response only enters the copy if it is JSON-shaped (object or array). The string is
    /// then stored verbatim.</summary>
    internal static bool LooksLikeJson(string text)
    {
        // Surrounding whitespace is ignored, so "  {}\n" passes. Only the outer brackets are
        // checked: "{x}" passes, while "[1,2" and a lone "{" do not.
        var s = text.AsSpan().Trim();
        if (s.IsEmpty) return false;
        return (s[0] == '{' && s[^1] == '}') || (s[0] == '[' && s[^1] == ']');
    }

    private CopyEntry? Entry((CopyScope Scope, CopyDomains.Match Match) r, string key)
    {
        var s = Guard("peek", () => Copy.Peek(r.Scope, r.Match.Domain, key));
        return s is null ? null : new CopyEntry(s.Body!, s.FetchedAtMs, s.Version);
    }

    /// <summary>The route decision (and the one place identity is awaited). <c>null</c> when the URL
    /// isn't one of ours, there is no signed-in account, or no permitted scope — callers pass through.</summary>
    private async Task<(CopyScope Scope, CopyDomains.Match Match)?> RouteAsync(string key)
    {
        var m = CopyDomains.Classify(key);
        if (m is null) return null;
        var id = await IdentityAsync().ConfigureAwait(false);
        // No identity and a refused scope both make the key pass through untouched.
        var scope = id is null ? null : ScopeFor(id, m);
        return scope is null ? null : (scope, m);
    }

    /// <summary>Session resolution that can throw never escapes: no account can be resolved, so the port passes through.</summary>
    private async ValueTask<CacheIdentity?> IdentityAsync()
    { try { return await _identityOf().ConfigureAwait(false); } catch (Exception) { return null; } }

    /// <summary>A pending <see cref="ValueTask"/> must be awaited exactly once even when nobody wants its
    /// result: fire-and-forget, so an account fetch that fails later cannot surface as an unobserved
    /// task exception.</summary>
    private static async Task Observe(ValueTask<CacheIdentity> pending)
    { try { await pending.ConfigureAwait(false); } catch (Exception) { } }

    private void Guard(string op, Action block)
    { try { block(); } catch (Exception e) { _log.Warn("local-copy", "local copy " + op + " failed", e); } }

    /// <summary>
    /// On a fault this returns default(T), which is null for the reference and nullable results
    /// used here, so a fault reads as a miss.
    /// </summary>
    private T? Guard<T>(string op, Func<T> block)
    { try { return block(); } catch (Exception e) { _log.Warn("local-copy", "local copy " + op + " failed", e); return default; } }
}
