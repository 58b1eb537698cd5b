using System.Collections.Concurrent;
using Garvora.Core.Cache;
using Garvora.Core.Json;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Data;

/// <summary>
/// Menu reader for the partner-brand marketing surface. The menu
/// bundle lives on the public brand CDN
/// (<c>SessionData.Brand.CdnBase</c>). <see cref="MenuLoadPlan"/> is
/// the pure candidate/winner ordering; this repository does the I/O:
/// public GET sweep (<see cref="FetchMenuOrNullAsync"/>) plus a winner
/// memo that turns a multi-probe fetch into a one-shot fetch after the
/// first success (<see cref="PeekMenu"/> → <see cref="FetchMenuCacheFirstAsync"/>).
/// </summary>
public sealed class MenuRepository
{
    private IS3Storing s3;
    private ISessionProviding sessions;
    private SwrCache? cache;
    private TimeProvider? time;
    private readonly ConcurrentDictionary<string, MenuWinnerRecord> _winners =
        new(StringComparer.Ordinal);

    /// <param name="s3">Carries the public transport.</param>
    /// <param name="sessions">Session provider (resolves the brand).</param>
    /// <param name="cache">Optional — winner records memo across runs.</param>
    public MenuRepository(
        IS3Storing s3, ISessionProviding sessions,
        SwrCache? cache = null, TimeProvider? time = null)
    {
        this.s3 = s3;
        this.sessions = sessions;
        this.cache = cache;
        this.time = time;
    }

    private long Now() => (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Fetches the menu bundle for (prefix, locale). Returns an empty
    /// <see cref="CdnMenu"/> when no candidate answers.
    /// </summary>
    public async Task<CdnMenu> FetchMenuAsync(
        string domainPrefix, string locale, CancellationToken ct = default)
        => await FetchMenuOrNullAsync(domainPrefix, locale, ct)
                 .ConfigureAwait(false) ?? new CdnMenu();

    /// <summary>
    /// Sweeps the candidates in <see cref="MenuLoadPlan.Ordered"/>
    /// order; the first body that parses as a menu wins.
    /// A hit memoizes the winner (key + url + epoch ms) so later
    /// runs go straight to it. Returns <c>null</c> when every
    /// candidate misses.
    /// </summary>
    public async Task<CdnMenu?> FetchMenuOrNullAsync(
        string domainPrefix, string locale, CancellationToken ct = default)
    {
        string key = MenuLoadPlan.WinnerKey(domainPrefix, locale);
        var candidates = MenuLoadPlan.Candidates(
            sessions.Brand.CdnBase, domainPrefix, locale,
            HallRepository.BrandMenuLang(sessions.Brand));
        // The in-memory memo is checked before the persistent cache; a cache hit also seeds the
        // memo, so the cache is read at most once per key while that memo holds it.
        string? winner = _winners.TryGetValue(key, out var memoized) ? memoized.Url : LoadWinner(key)?.Url;
        // A winner no longer among the candidates is ignored and the sweep runs in plain candidate
        // order.
        foreach (string url in MenuLoadPlan.Ordered(candidates, winner))
        {
            string body;
            try { body = await s3.GetPublicAsync(url, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException
                                          or OperationCanceledException && !ct.IsCancellationRequested)
            { continue; }
            // A body that fails to parse, or parses to null, counts as a miss just like a failed
            // GET.
            if (!GarvoraJson.TryDeserialize<CdnMenu>(body, out CdnMenu? doc) || doc is null)
            { continue; }
            var record = new MenuWinnerRecord { Url = url, FetchedAtMs = Now() };
            // The memo is updated before the cache write, so a failed persist still speeds up
            // later calls in this process.
            _winners[key] = record;
            // Persisting the winner is best effort; disk or permission errors are swallowed so a
            // good menu is still returned.
            try { cache?.Put(key, GarvoraJson.Serialize(record)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return doc;
        }
        return null;
    }

    /// <summary>
    /// Sync peek of the menu cache — no I/O,
    /// no Worker. Tries the memoized winner first (the URL that last
    /// answered), then the other probe candidates in order. Returns
    /// the cached doc + fetch epoch-ms (only for the winner), or
    /// <c>null</c> when the cache holds no candidate of this pick.
    /// </summary>
    public CachedMenu? PeekMenu(string domainPrefix, string locale)
    {
        string key = MenuLoadPlan.WinnerKey(domainPrefix, locale);
        var winner = _winners.TryGetValue(key, out var memoized) ? memoized : LoadWinner(key);
        if (winner is not null)
        {
            // A remembered winner with no readable cached copy falls through to the other
            // candidates rather than returning null.
            CdnMenu? cachedWinner = DecodeCached(winner.Url);
            if (cachedWinner is not null)
            { return new CachedMenu(cachedWinner, winner.FetchedAtMs); }
        }
        var candidates = MenuLoadPlan.Candidates(
            sessions.Brand.CdnBase, domainPrefix, locale,
            HallRepository.BrandMenuLang(sessions.Brand));
        foreach (string url in candidates)
        {
            // The winner was already tried above, so it is skipped; fallback hits carry no fetch
            // time because nothing records when they were cached.
            if (url == winner?.Url) { continue; }
            CdnMenu? doc = DecodeCached(url);
            if (doc is not null) { return new CachedMenu(doc, null); }
        }
        return null;
    }

    /// <summary>
    /// Cache-first fetch: the warm copy when the cache holds one,
    /// else the network sweep.
    /// </summary>
    public async Task<CdnMenu> FetchMenuCacheFirstAsync(
        string domainPrefix, string locale, CancellationToken ct = default)
    {
        // Any cached copy is returned however old it is; the network is used only when nothing is
        // cached, so this path never refreshes a warm copy.
        CdnMenu? cachedDoc = PeekMenu(domainPrefix, locale)?.Menu;
        return cachedDoc ?? await FetchMenuAsync(domainPrefix, locale, ct).ConfigureAwait(false);
    }

    private CdnMenu? DecodeCached(string url)
    {
        string cached;
        // Cache read failures count as a miss, so a peek never throws for these errors.
        try { cached = s3.PeekPublic(url); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return null; }
        return GarvoraJson.TryDeserialize<CdnMenu>(cached, out var doc) ? doc : null;
    }

    private MenuWinnerRecord? LoadWinner(string key)
    {
        string? raw;
        try { raw = cache?.Peek(key); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        // A missing, unparsable or empty-URL record is treated as no winner, so a blank entry
        // cannot force a probe of an empty address.
        if (!GarvoraJson.TryDeserialize<MenuWinnerRecord>(raw, out var record) ||
            record is null || record.Url.Length == 0)
        { return null; }
        _winners[key] = record;
        return record;
    }
}
