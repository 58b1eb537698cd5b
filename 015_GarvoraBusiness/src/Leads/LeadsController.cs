using Garvora.Orders;

namespace Garvora.Business.Leads;

/// <summary>What must change on screen — recomputed wholesale after every load and every
/// action: nothing patches a half-known UI.</summary>
public sealed record LeadsUi
{
    public string LocationId { get; init; }
    public bool Loading { get; init; }
    public LeadsSnapshot? Snapshot { get; init; }

    /// <summary>Who is signed in, by TID — compared against the claim to decide
    /// release-vs-take. Empty until read.</summary>
    public string MySub { get; init; } = "";

    /// <summary>
    /// Empty, not null, until a snapshot arrives.
    /// </summary>
    public IReadOnlyList<Lead> Leads => Snapshot?.Leads ?? [];

    /// <summary>Filters. Orthogonal on purpose: "missed callbacks I can still work" is a
    /// channel AND an open-state.</summary>
    public LeadChannel? Channel { get; init; }
    public bool OnlyOpen { get; init; }

    public string OpenRowKey { get; init; }

    /// <summary>The lead whose write is in flight; blocks a second write until it lands.</summary>
    public string BusyRowKey { get; init; }

    public LeadNotice? Notice { get; init; }

    /// <summary>The lead someone else already holds, for the take-over prompt.</summary>
    public Lead Conflict { get; init; }

    /// <summary>
    /// Before any load, the empty maps let every lead resolve to a state instead of failing.
    /// </summary>
    public LeadState StateOf(Lead lead) =>
        Garvora.Business.Leads.Leads.StateOf(lead, Snapshot?.Marks ?? Empty.Marks, Snapshot?.Claims ?? Empty.Claims);

    public LeadClaim ClaimOf(Lead lead)
    {
        LeadClaim c = null;
        // No claim key or no snapshot means no claim.
        return lead.ClaimKey is { } k && (Snapshot?.Claims.TryGetValue(k, out c) ?? false) ? c : null;
    }

    /// <summary>Whether the signed-in user holds the claim on this lead.</summary>
    public bool IsMine(Lead lead) =>
        ClaimOf(lead) is { } c && MySub.Length > 0 && c.Sub == MySub;

    /// <summary>
    /// Both filters must pass; a null channel admits every channel.
    /// </summary>
    public IReadOnlyList<Lead> Visible =>
        [.. Leads.Where(l => (Channel is null || l.Channel == Channel)
                             && (!OnlyOpen || Garvora.Business.Leads.Leads.IsOpen(StateOf(l))))];

    /// <summary>Null when the opened lead is no longer in the loaded list.</summary>
    public Lead Opened => OpenRowKey is { } key ? Leads.FirstOrDefault(l => l.RowKey == key) : null;

    /// <summary>Open leads on one channel — the tab badges, so a red tab reads from across
    /// the room without switching to it.</summary>
    public int OpenCount(LeadChannel c) =>
        Leads.Count(l => l.Channel == c && Garvora.Business.Leads.Leads.IsOpen(StateOf(l)));

    /// <summary>The channels whose feed came back with the given read result, in channel order.</summary>
    public IReadOnlyList<LeadChannel> ChannelsWith(ChannelRead read) =>
        (Snapshot?.Channels ?? new Dictionary<LeadChannel, ChannelRead>())
        .Where(kv => kv.Value == read)
        .Select(kv => kv.Key)
        .OrderBy(c => (int)c)
        .ToList();

    private static class Empty
    {
        public static readonly IReadOnlyDictionary<string, LeadMark> Marks = new Dictionary<string, LeadMark>();
        public static readonly IReadOnlyDictionary<string, LeadClaim> Claims = new Dictionary<string, LeadClaim>();
    }
}

public sealed class LeadsController
{
    private LeadsRepository _repo;
    private readonly TimeProvider _clock;

    /// <summary>Bumped per load so a slow response from one workspace cannot paint after
    /// the user has switched to another.</summary>
    private int _loadGen;

    private LeadTarget _pending;

    public LeadsController(LeadsRepository repo, TimeProvider clock = null)
    {
        _repo = repo;
        _clock = clock ?? TimeProvider.System;
        Ui = new LeadsUi();
    }

    public LeadsUi Ui { get; private set; }
    public event Action<LeadsUi> Changed;

    private void Set(LeadsUi ui)
    {
        Ui = ui;
        Changed?.Invoke(ui);
    }

    /// <summary>Switch the workspace and load it — one method, because switching without
    /// loading left the detail view empty until something else happened.</summary>
    public Task SelectAsync(string locationId)
    {
        if (string.IsNullOrWhiteSpace(locationId))
            return Task.CompletedTask;
        // Already showing this workspace, so no reload; an explicit refresh goes through
        // RefreshAsync.
        if (Ui.LocationId == locationId && Ui.Snapshot is not null)
            return Task.CompletedTask;

        // The old workspace's leads, open row and conflict are cleared so none of them show under
        // the new location while it loads.
        Set(Ui with { LocationId = locationId, Snapshot = null, OpenRowKey = null, Conflict = null });
        return RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var loc = Ui.LocationId;
        if (loc is null) return;

        var gen = ++_loadGen;
        Set(Ui with { Loading = true });
        // The signed-in user is reread on every refresh, so MySub and the snapshot always land
        // together in one Set.
        var me = await _repo.MySubAsync();
        var snap = await _repo.LoadAsync(loc);
        // A newer load or a Reset bumps _loadGen, so this result is dropped rather than painted
        // over the other workspace; the newer load clears Loading itself.
        if (gen != _loadGen || Ui.LocationId != loc) return;
        Set(Ui with { Loading = false, Snapshot = snap, MySub = me });
        // Runs only after the snapshot lands, so a hand-off waiting for this workspace resolves
        // against its own leads.
        ApplyPending();
    }

    /// <summary>
    /// Point the view at a lead — cross-app hand-off (voice's "show me that missed callback").
    /// The filters open to fit: a target that a standing filter hides would otherwise open
    /// nothing, which is a dead link. So channel and open-state clear, the lead is opened,
    /// and the user still sees the rest of the queue around it and can set the filter back.
    /// The workspace switch lands after the load when the snapshot belongs to the old one.
    /// </summary>
    public Task OpenTargetAsync(LeadTarget target, string fallbackLocation)
    {
        // Stored before any switch, because the load started by SelectAsync picks the target up
        // through ApplyPending.
        _pending = target;
        // With an id the channel filter clears too, so the target itself is never what is hidden.
        Set(Ui with { Channel = target.Id is null ? target.Channel : null, OnlyOpen = false, OpenRowKey = null });

        var loc = target.LocationId ?? Ui.LocationId ?? fallbackLocation;
        // Reloads only when the workspace differs or has nothing loaded; otherwise the target is
        // resolved against the current leads right away.
        if (loc is not null && (loc != Ui.LocationId || Ui.Snapshot is null))
            return SelectAsync(loc);

        ApplyPending();
        return Task.CompletedTask;
    }

    private void ApplyPending()
    {
        if (_pending is not { } p || Ui.Snapshot is null) return;
        // A target for another workspace stays pending until that workspace's load arrives.
        if (p.LocationId is not null && p.LocationId != Ui.LocationId) return;

        _pending = null;
        if (p.Id is null) return; // channel-only: the filter IS the hand-off
        var hit = Leads.Find(Ui.Leads, p);
        Set(hit is null
            ? Ui with { Notice = LeadNotice.NotFound }
            : Ui with { OpenRowKey = hit.RowKey });
    }

    public void SetChannel(LeadChannel? c) => Set(Ui with { Channel = c });
    public void SetOnlyOpen(bool v) => Set(Ui with { OnlyOpen = v });
    public void Open(Lead lead) => Set(Ui with { OpenRowKey = lead.RowKey });
    public void CloseDetail() => Set(Ui with { OpenRowKey = null });
    public void DismissNotice() => Set(Ui with { Notice = null });
    public void DismissConflict() => Set(Ui with { Conflict = null });

    /// <summary>
    /// Remark a callback. One at a time: a second click while the first is in flight does
    /// nothing, because two writes racing on the same entity lose one of the remarks and
    /// the user cannot tell which.
    /// </summary>
    public async Task MarkAsync(Lead lead, string status)
    {
        // Only callbacks take remarks. The busy check spans all leads, so any write in flight
        // blocks every other one.
        if (lead.Channel != LeadChannel.Callback || Ui.BusyRowKey is not null) return;

        // Captured before the write starts and handed to the repository with the remark.
        var live = Ui.Snapshot?.LiveCallbackIds ?? new HashSet<string>();
        Set(Ui with { BusyRowKey = lead.RowKey, Notice = null });
        var result = await _repo.MarkCallbackAsync(lead.Id, status, live);
        // Reread after the await so filter or notice changes made during the write are kept.
        var cur = Ui;
        Set(result == LeadWrite.Ok
            ? cur with
            {
                BusyRowKey = null,
                // New map rather than mutating the snapshot in place — snapshots are values here.
                Snapshot = cur.Snapshot is { } s
                    ? s with
                    {
                        Marks = new Dictionary<string, LeadMark>(s.Marks)
                        {
                            [lead.Id] = new(status, _clock.GetUtcNow().ToString("O")),
                        },
                    }
                    : null,
                Notice = status == "done" ? LeadNotice.Done : LeadNotice.Dismissed,
            }
            : result == LeadWrite.Denied
                ? cur with { BusyRowKey = null, Notice = LeadNotice.DeniedMark }
                : cur with { BusyRowKey = null, Notice = LeadNotice.Failed });
    }

    /// <summary>Take or release the claim on a lead. <paramref name="force"/> steals one held by
    /// someone else — meant for the conflict prompt, where the other holder is already known.
    /// A take of a claimed lead without it comes back ClaimedByOther and raises that prompt.</summary>
    public async Task ClaimAsync(Lead lead, bool release, bool force = false)
    {
        // Without a claim key or a selected workspace there is nothing to claim.
        if (lead.ClaimKey is not { } key || Ui.LocationId is not { } loc || Ui.BusyRowKey is not null)
            return;

        Set(Ui with { BusyRowKey = lead.RowKey, Notice = null, Conflict = null });
        var (result, claims) = await _repo.ClaimAsync(loc, key, release, force);
        var cur = Ui;

        Set(result switch
        {
            LeadWrite.Ok => cur with
            {
                BusyRowKey = null,
                Snapshot = cur.Snapshot is { } s ? s with { Claims = claims ?? s.Claims } : null,
                Notice = release ? LeadNotice.Released : LeadNotice.Claimed,
            },
            LeadWrite.ClaimedByOther => cur with { BusyRowKey = null, Conflict = lead },
            LeadWrite.Denied => cur with { BusyRowKey = null, Notice = LeadNotice.Denied },
            _ => cur with { BusyRowKey = null, Notice = LeadNotice.Failed },
        });

        // Reloads so the take-over prompt reflects the current holder; the result is applied only
        // if the user is still on that workspace.
        if (result == LeadWrite.ClaimedByOther)
        {
            var fresh = await _repo.LoadAsync(loc);
            if (Ui.LocationId == loc)
                Set(Ui with { Snapshot = fresh });
        }
    }

    public void Reset()
    {
        _pending = null;
        // Bumped so a load still in flight is discarded instead of repopulating the cleared state.
        _loadGen++;
        Set(new LeadsUi());
    }
}
