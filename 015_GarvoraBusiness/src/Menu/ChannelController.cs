using System.Text.Json.Nodes;
using Garvora.Orders;

namespace Garvora.Business.Menu;

/// <summary>
/// Per-location, shared store of each location's channel settings — the web
/// menu and every connected platform's menu overrides — with serialized
/// refresh and an optimistic write journal. Detail screens subscribe and read
/// <see cref="Entries"/>; a write shows the wanted state at once, then either
/// confirms it with the server or reverts it and leaves the failure in
/// <c>Data.Writes</c>.
/// </summary>
public sealed class ChannelController
{
    // Keyed by location: one gate per location however many detail screens
    // are open.
    private readonly Lock _lock = new();
    private readonly Dictionary<string, SemaphoreSlim> _gates = [];
    private Dictionary<string, ChannelsEntry> _entries = [];
    private IChannelsApi api;
    private readonly TimeSpan _settle;

    /// <summary>
    /// How long a web write waits before reading back.
    /// </summary>
    public static readonly TimeSpan SettleDefault = TimeSpan.FromSeconds(4);

    public ChannelController(IChannelsApi api, TimeSpan? settle = null)
    {
        this.api = api;
        _settle = settle ?? SettleDefault;
    }

    /// <summary>
    /// Raised whenever any entry changes. Each detail screen filters to its
    /// own locationId and ignores the rest.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Every location any screen has read or written this session, keyed by
    /// locationId.
    /// </summary>
    public IReadOnlyDictionary<string, ChannelsEntry> Entries
    {
        // Returns the current dictionary itself. Edit and Forget always replace rather than mutate
        // it, so a caller's reference stays unchanged.
        get { lock (_lock) return _entries; }
    }

    public ChannelsEntry EntryOf(string locationId) =>
        Entries.GetValueOrDefault(locationId) ?? ChannelsEntry.Empty;

    /// <summary>
    /// A write's identity — its channel and target. Two writes that differ
    /// only in want state are the same write, not two.
    /// </summary>
    public static string Key(SalesChannel ch, string? itemId, string? categoryId) =>
        SalesChannels.Wire(ch) + "·" + (itemId is not null ? "i:" + itemId : "c:" + categoryId);

    // ─── refresh ─────────────────────────────────────────────────────

    private SemaphoreSlim Gate(string lid)
    {
        lock (_lock)
        {
            // Gates are never removed, not even by Forget, so a location read again after being
            // forgotten reuses its semaphore.
            if (!_gates.TryGetValue(lid, out var g)) _gates[lid] = g = new SemaphoreSlim(1, 1);
            return g;
        }
    }

    // Copy-on-write: a reader enumerating Entries while this republishes
    // must not see a collection mutated underfoot.
    private void Edit(string lid, Func<ChannelsEntry, ChannelsEntry> f)
    {
        lock (_lock)
        {
            var next = new Dictionary<string, ChannelsEntry>(_entries);
            next[lid] = f(_entries.GetValueOrDefault(lid) ?? ChannelsEntry.Empty);
            _entries = next;
        }
        // Raised after the lock is released, so subscriber code never runs while holding it.
        Changed?.Invoke();
    }

    private void EditWrite(string lid, string key, ChannelWrite? w) =>
        Edit(lid, e =>
        {
            var m = new Dictionary<string, ChannelWrite>(e.WritesMap);
            if (w is null) m.Remove(key); else m[key] = w;
            return e with { Writes = m };
        });

    /// <summary>
    /// Reads every channel's settings for <paramref name="locationId"/> —
    /// web unconditionally; each platform only when <paramref name="platforms"/>
    /// and actually connected. A failed or empty web read, or a platform whose
    /// overrides fail, surfaces <c>Partial</c>; a failed web read keeps the
    /// previously known web settings. Loading is raised here and dropped when
    /// the result is published.
    /// </summary>
    public async Task RefreshAsync(string locationId, bool platforms, CancellationToken ct = default)
    {
        // A blank id returns before Loading is raised or Changed fires.
        if (string.IsNullOrWhiteSpace(locationId)) return;
        // Loading is raised before waiting on the gate, so screens show loading even while queued
        // behind another refresh or write.
        Edit(locationId, e => e with { Loading = true });
        var gate = Gate(locationId);
        // Taken outside the try, so a cancelled wait never releases a gate it does not hold.
        try { await gate.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { Edit(locationId, e => e with { Loading = false }); throw; }
        try
        {
            var webKnown = false;
            var partial = false;
            JsonObject? profile = null;
            try { profile = await api.ReadProfileAsync(locationId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
            // A null or empty profile both count as an unknown web read.
            webKnown = profile is { Count: > 0 };
            if (!webKnown) partial = true;

            var connected = new List<SalesChannel>();
            var overrides = new Dictionary<SalesChannel, JsonObject?>();
            if (platforms)
            {
                var probes = await Task.WhenAll(
                    SalesChannels.PlatformsFor(api.IsYc).Select(async ch =>
                    {
                        try
                        {
                            if (!await api.ConnectedAsync(ch, locationId, ct).ConfigureAwait(false))
                                return ((SalesChannel, JsonObject?)?)null;
                            return ((ch, (JsonObject?)await api.ReadOverridesAsync(ch, locationId, ct).ConfigureAwait(false)));
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        { return ((ch, (JsonObject?)null)); }
                    })).ConfigureAwait(false);
                // Probes for unconnected channels are null and are dropped here, because a null
                // nullable tuple boxes to null and fails the type test.
                foreach (var p in probes.OfType<(SalesChannel c, JsonObject? o)>())
                {
                    connected.Add(p.c);
                    // A connected channel whose override read failed stays listed as connected but
                    // gets no overrides entry.
                    if (p.o is not null) overrides[p.c] = p.o;
                    else partial = true;
                }
            }

            Edit(locationId, e =>
            {
                // Per half: a failed web read keeps the previous web settings;
                // when platforms were read, a channel the location no longer
                // connects drops out.
                var keepWeb = !webKnown && e.Data.WebKnown;
                return e with { Loading = false, Partial = partial, Data = new LocationChannels(
                    keepWeb ? e.Data.WebMenu : ChannelVisibility.WebMenuOf(profile),
                    webKnown || keepWeb,
                    platforms ? (IReadOnlyList<SalesChannel>)connected : e.Data.Connected,
                    platforms ? (IReadOnlyDictionary<SalesChannel, JsonObject?>)overrides : e.Data.Overrides) };
            });
        }
        catch { Edit(locationId, e => e with { Loading = false }); throw; }
        finally { gate.Release(); }
    }

    /// <summary>Drops entries whose location is not in <paramref name="keep"/>.</summary>
    public void Forget(IReadOnlyCollection<string> keep)
    {
        // Rebuilt into a new dictionary for the same copy-on-write reason as Edit. Changed is
        // raised even when nothing was dropped.
        lock (_lock) _entries = _entries.Where(kv => keep.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        Changed?.Invoke();
    }

    // ─── write ───────────────────────────────────────────────────────

    /// <summary>The optimistic write view: a copy of <paramref name="d"/> with
    /// <paramref name="ch"/>'s flag for the target set to <paramref name="s"/>,
    /// built with the same patches the wire writes apply.</summary>
    public static LocationChannels Optimistic(LocationChannels d, SalesChannel ch,
        string? itemId, string? categoryId, ChannelState s)
    {
        if (ch == SalesChannel.Web)
        {
            var patch = itemId is not null
                ? ChannelVisibility.WebItemPatch(itemId, s)
                : ChannelVisibility.WebCategoryPatch(categoryId ?? "", s);
            return d with { WebMenu = ChannelVisibility.WebMenuAfter(d.WebMenu, patch) };
        }
        var map = new Dictionary<SalesChannel, JsonObject?>(d.OverridesMap);
        // Only this channel's overrides are replaced; every other channel's entry is carried over.
        map[ch] = ChannelVisibility.PlatformOverridesWith(
            d.OverridesMap.GetValueOrDefault(ch), itemId, categoryId, s);
        return d with { Overrides = map };
    }

    /// <summary>The cashier-facing meaning of a write's failure: no reply at
    /// all is offline, 401 the session, 403 forbidden, 404/405/501 (or an
    /// <c>unavailable</c> code) unavailable, and anything else the server.</summary>
    public static ChannelFailure FailureOf(Exception e) => e switch
    {
        NotLandedException => ChannelFailure.NotLanded,
        ChannelApiException ex => ex.Status switch
        {
            0 => ChannelFailure.Offline,
            401 => ChannelFailure.Session,
            403 => ChannelFailure.Forbidden,
            404 or 405 or 501 => ChannelFailure.Unavailable,
            _ => ex.Code == "unavailable" ? ChannelFailure.Unavailable : ChannelFailure.Server,
        },
        _ => ChannelFailure.Server,
    };

    /// <summary>
    /// Sets <paramref name="channel"/>'s state for exactly one target.
    /// <paramref name="next"/> is a channel's whole three-way state; it is
    /// normalized here via <see cref="ChannelState.Normalized"/> before use.
    /// Pass an item id in <paramref name="itemId"/> or a category id in
    /// <paramref name="categoryId"/>.
    /// </summary>
    public async Task SetAsync(string locationId, SalesChannel channel,
        string? itemId, string? categoryId, ChannelState next, CancellationToken ct = default)
    {
        var key = Key(channel, itemId, categoryId);
        // Captured before the optimistic edit, so the revert uses the state this write started
        // from.
        var before = EntryOf(locationId).Data;
        // Normalized once, so the optimistic view, the wire write and any retry all carry the same
        // state.
        var want = next.Normalized();
        // Optimistic first: show the wanted state before the server answers.
        Edit(locationId, e => e with { Data = Optimistic(e.Data, channel, itemId, categoryId, want) });
        EditWrite(locationId, key, new ChannelWrite(true, null, null));
        var gate = Gate(locationId);
        try
        {
            // The wait sits inside the outer try but outside the inner one, so Release runs only
            // after the gate was actually taken. Cancellation while waiting is not caught here, so
            // the optimistic view and the pending journal entry stay as they are.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (channel == SalesChannel.Web)
                    await WriteWebAsync(locationId, itemId, categoryId, want, ct).ConfigureAwait(false);
                else
                    await WritePlatformAsync(locationId, channel, itemId, categoryId, want, ct).ConfigureAwait(false);
            }
            finally { gate.Release(); }
            // Landed: drop the pending write.
            EditWrite(locationId, key, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Revert to the last settled reading and say so — the control must
            // not keep showing an election the server never acknowledged.
            var prev = itemId is not null
                ? before.Item(channel, itemId)
                : before.Category(channel, categoryId ?? "");
            // The revert is applied to the current data, not by restoring the earlier snapshot
            // wholesale. Changes published meanwhile by refreshes or writes to other targets
            // survive, and only this target's flag goes back.
            Edit(locationId, x => x with { Data = Optimistic(x.Data, channel, itemId, categoryId, prev) });
            // Retry re-runs the whole SetAsync, including the optimistic step, with the same
            // normalized want. Because the key is the same, its journal entry replaces this failed
            // one.
            EditWrite(locationId, key, new ChannelWrite(false, FailureOf(ex),
                () => SetAsync(locationId, channel, itemId, categoryId, want, ct)));
        }
    }

    /// <summary>Removes the write journal entry <paramref name="key"/> for
    /// <paramref name="locationId"/>.</summary>
    public void Dismiss(string locationId, string key) =>
        EditWrite(locationId, key, null);

    /// <summary>
    /// The web write: reads the profile, writes the patch, then reads back
    /// after the settle delay until its own change is live, so a write that
    /// never took does not look like a successful one.
    /// </summary>
    private async Task WriteWebAsync(string lid, string? itemId, string? categoryId,
        ChannelState want, CancellationToken ct)
    {
        await api.ReadProfileAsync(lid, ct).ConfigureAwait(false);
        var patch = itemId is not null
            ? ChannelVisibility.WebItemPatch(itemId, want)
            : categoryId is not null ? ChannelVisibility.WebCategoryPatch(categoryId, want) : null;
        // With neither id there is nothing to send, and SetAsync treats the call as landed.
        if (patch is null) return;
        // False is reported with status 0, which FailureOf maps to Offline.
        if (!await api.WriteProfileAsync(lid, patch, ct).ConfigureAwait(false))
            throw new ChannelApiException(0, "network_error");
        // Read back after each settle delay. A failed or empty read stops
        // waiting; a second read that still does not show the change means
        // the write did not land.
        JsonObject? live = null;
        // This makes at most two read-backs. With the default 4 s settle, a write waits 4 s if the
        // first read shows it and 8 s before NotLanded.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            await Task.Delay(_settle, ct).ConfigureAwait(false);
            try { live = await api.ReadProfileAsync(lid, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { live = null; }
            // Breaking on a failed or empty read ends without throwing, so the write counts as
            // landed.
            if (live is not { Count: > 0 }
                || ChannelVisibility.WebLanded(live, itemId, categoryId, want)) break;
            if (attempt == 1) throw new NotLandedException();
        }
        // Only a non-empty read-back replaces the web menu; otherwise the optimistic view stays.
        if (live is { Count: > 0 })
        {
            var shown = live;
            Edit(lid, e => e with { Data = e.Data with
            {
                WebMenu = ChannelVisibility.WebMenuOf(shown), WebKnown = true,
            } });
        }
    }

    /// <summary>
    /// The platform write: read current overrides, transform against current
    /// (never a prior snapshot), write.
    /// </summary>
    private async Task WritePlatformAsync(string lid, SalesChannel ch,
        string? itemId, string? categoryId, ChannelState want, CancellationToken ct)
    {
        // Read under the location's gate, so no other write or refresh from this controller runs
        // between this read and the save.
        var cur = await api.ReadOverridesAsync(ch, lid, ct).ConfigureAwait(false);
        var saved = await api.SaveOverridesAsync(ch,
            lid, ChannelVisibility.PlatformOverridesWith(cur, itemId, categoryId, want), ct).ConfigureAwait(false);
        // Publish what the server returned — it may normalize what it stores.
        Edit(lid, e => e with { Data = e.Data with
        {
            Overrides = new Dictionary<SalesChannel, JsonObject?>(e.Data.OverridesMap) { [ch] = saved }
        } });
    }

    private sealed class NotLandedException : Exception
    {
        public NotLandedException() : base("not landed")
        {
        }
    }
}
