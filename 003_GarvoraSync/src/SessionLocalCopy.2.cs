/*
 * Sends document fetches, misses, deltas and peeks into a LocalCopy. The scope is built from the
 * current identity and the location taken from the key. Each entry point first classifies the key
 * with CopyDomains.Classify and then resolves the identity. If either gives null, the call does
 * nothing and returns null or an empty result. Calls into the copy go through Guard, so a failing
 * copy is logged and seen as a null or default result, not as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Session;
using Garvora.Core.Support;
using Garvora.Core.Storage;
using Garvora.Core.Platform;

namespace Garvora.Sync;

/// <summary>
/// Порт локальной копии в составе сессии: область копии строится из идентичности текущей
/// сессии и площадки, извлечённой из ключа ресурса. Сбои копии только пишутся в лог.
/// </summary>
public sealed class SessionLocalCopy : ILocalCopyPort
{
    /// <summary>
    /// This is invoked on every routed call, so the identity is read again each time and is not
    /// cached here. The session constructor binds it to CacheIdentity.CurrentAsync.
    /// </summary>
    private readonly Func<ValueTask<CacheIdentity>> _identityOf;
    private readonly ICoreLog _log;

    public SessionLocalCopy(
        LocalCopy copy,
        Func<ValueTask<CacheIdentity>> identityOf,
        ICoreLog log = null)
    {
        Copy = copy;
        _identityOf = identityOf;
        _log = log ?? NullCoreLog.Instance;
    }

    public SessionLocalCopy(LocalCopy copy, ISessionProviding sessions, ICoreLog log = null)
        : this(copy, () => CacheIdentity.CurrentAsync(sessions), log)
    {
    }

    public LocalCopy Copy { get; }

    public async Task OnFetchedAsync(string key, string text, CancellationToken ct = default)
    {
        // Non-JSON bodies are dropped before any identity lookup takes place.
        if (!LooksLikeJson(text)) return;
        var route = await RouteAsync(key).ConfigureAwait(false);
        if (route is not var (scope, match)) return;
        Guard("save", () => Copy.Save(scope, match.Domain, key, text));
    }

    public async Task OnMissingAsync(string key, CancellationToken ct = default)
    {
        var route = await RouteAsync(key).ConfigureAwait(false);
        if (route is not var (scope, match)) return;
        Guard("saveMissing", () => Copy.SaveMissing(scope, match.Domain, key));
    }

    public async Task<CopyEntry> PeekAsync(string key, CancellationToken ct = default)
    {
        var route = await RouteAsync(key).ConfigureAwait(false);
        return route is var (scope, match) ? Entry(route.Value, key) : null;
    }

    public CopyEntry Peek(string key)
    {
        var match = CopyDomains.Classify(key);
        if (match is null) return null;
        ValueTask<CacheIdentity> t;
        try { t = _identityOf(); }
        catch (Exception) { return null; }
        // The identity is used only if the ValueTask has already completed successfully, so this
        // method never blocks on the session lookup. A pending or faulted lookup gives null, and
        // Observe awaits it in the background so its exception is caught.
        if (!t.IsCompletedSuccessfully) { Observe(t); return null; }
        var identity = t.Result;
        if (identity is null) return null;
        return Entry((CopyScope.Of(identity, match.LocationId), match), key);
    }

    public async Task<DeltaOutcome?> ApplyDeltaAsync(string key, CopyDelta delta)
    {
        var route = await RouteAsync(key).ConfigureAwait(false);
        if (route is not var (scope, match)) return null;
        // Null here means either the key did not route or the copy threw and Guard returned the
        // default.
        return Guard<DeltaOutcome?>("delta", () => Copy.ApplyDelta(scope, match.Domain, key, delta));
    }

    public async Task<IReadOnlyList<WorkingSetStatus>> WorkingSetsAsync()
    {
        var identity = await IdentityAsync().ConfigureAwait(false);
        if (identity is null) return Array.Empty<WorkingSetStatus>();
        // Lists the working-set scopes under the identity key and keeps only those with a non-null
        // status. If Guard catches a failure it returns null, and that becomes an empty list.
        return Guard("workingSet", () =>
                Copy.WorkingSetScopes(identity.Key()).Select(s => Copy.WorkingSetStatusOf(new CopyScope(s)))
                    .OfType<WorkingSetStatus>().ToList())
            ?? new List<WorkingSetStatus>();
    }

    public async Task BindCurrentAsync()
    {
        var identity = await IdentityAsync().ConfigureAwait(false);
        if (identity is null) return;
        Guard("bind", () => Copy.Bind(identity.Key()));
    }

    /// <summary>
    /// Trims whitespace and then checks only the outer characters. For example, {"a":1} with spaces
    /// around it passes, {] fails, and {not json} passes because nothing is parsed.
    /// </summary>
    internal static bool LooksLikeJson(string text)
    {
        var t = text.AsSpan().Trim();
        if (t.IsEmpty) return false;
        return (t[0] == '{' && t[^1] == '}') || (t[0] == '[' && t[^1] == ']');
    }

    private CopyEntry Entry((CopyScope Scope, CopyDomains.Match M) r, string key)
    {
        var snap = Guard("peek", () => Copy.Peek(r.Scope, r.M.Domain, key));
        return snap is null ? null : new CopyEntry(snap.Body, snap.FetchedAtMs, snap.Version);
    }

    private async Task<(CopyScope Scope, CopyDomains.Match M)?> RouteAsync(string key)
    {
        var m = CopyDomains.Classify(key);
        if (m is null) return null;
        var identity = await IdentityAsync().ConfigureAwait(false);
        return identity is null ? null : (CopyScope.Of(identity, m.LocationId), m);
    }

    private async ValueTask<CacheIdentity> IdentityAsync()
    {
        // Any failure in the identity lookup is treated as having no identity.
        try { return await _identityOf().ConfigureAwait(false); }
        catch (Exception) { return null; }
    }

    private static async Task Observe(ValueTask<CacheIdentity> pending)
    {
        try { await pending.ConfigureAwait(false); }
        catch (Exception) { }
    }

    private void Guard(string op, Action block) => Guard<object>(op, () => { block(); return null; });

    /// <summary>
    /// Catches every exception, logs it as a warning that names op, and returns default(T).
    /// </summary>
    private T Guard<T>(string op, Func<T> block)
    {
        try { return block(); }
        catch (Exception ex) { _log.Warn("local-copy", $"local copy {op} failed", ex); return default; }
    }
}
