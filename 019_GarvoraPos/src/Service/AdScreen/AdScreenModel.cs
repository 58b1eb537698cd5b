using System;
using System.Collections.Generic;

namespace Garvora.Pos.Service.AdScreen;

/// <summary>
/// Wire-shape state of the ad display. It is read by the admin console and
/// rendered by the screen client. Null instants = absent.
///
/// A moment pause can live on a location OR a single monitor; exclusions
/// hide one item on one monitor or on the whole location (operator judgment:
/// sold out, inspection).
/// </summary>
public sealed record AdScreenState(
    IReadOnlyList<AdMonitorView> Monitors,
    AdPause? LocationPause,
    IReadOnlyList<AdExclusion> Exclusions,
    long Version)
{
    /// <summary>Everything stopped, nothing to show — until configured.</summary>
    public static AdScreenState Empty { get; } =
        new AdScreenState(Array.Empty<AdMonitorView>(), null, Array.Empty<AdExclusion>(), 0);

    /// <summary>
    /// A pause is live while it exists and has not expired; a pause without
    /// an end lasts until cleared. <paramref name="now"/> is injected.
    /// </summary>
    public static bool Active(AdPause? p, DateTimeOffset now) =>
        p is not null && (p.Until is null || now < p.Until.Value);

    /// <summary>True when the whole location is paused.</summary>
    public bool LocationPaused(DateTimeOffset now) => Active(LocationPause, now);

    /// <summary>
    /// The one status a monitor shows. A location pause pauses every
    /// enabled monitor.
    /// </summary>
    public AdMonitorStatus StatusOf(AdMonitorView m, DateTimeOffset now)
    {
        // Off is checked first, so a disabled monitor reports Off even while its own pause or a
        // location pause is live.
        if (!m.Enabled) return AdMonitorStatus.Off;
        // Either live pause is enough. With a monitor pause ending at 10:00 and a location pause
        // with no end, the monitor is still Paused at 10:05.
        return Active(m.Pause, now) || LocationPaused(now)
            ? AdMonitorStatus.Paused
            : AdMonitorStatus.Playing;
    }

    /// <summary>Exclusions that have not expired, in their stored order.</summary>
    public IReadOnlyList<AdExclusion> LiveExclusions(DateTimeOffset now)
    {
        var list = new List<AdExclusion>();
        // Expiry is exclusive, as in Active: at now == Until the exclusion is already gone. A null
        // Until never expires. DateTimeOffset compares instants, so differing offsets do not
        // matter.
        foreach (var e in Exclusions) if (e.Until is null || now < e.Until) list.Add(e);
        return list.AsReadOnly();
    }

    /// <summary>Item ids hidden on a monitor right now (location-wide or monitor-scoped).</summary>
    public ISet<string> ExcludedOn(string monitorId, DateTimeOffset now)
    {
        // Ordinal keys treat ids that differ only in case as different items. Repeated exclusions
        // of one item collapse to one entry.
        var set = new HashSet<string>(StringComparer.Ordinal);
        // A null MonitorId hides the item on every monitor. Otherwise the ids must match exactly,
        // case included.
        foreach (var e in LiveExclusions(now))
            if (e.MonitorId is null || e.MonitorId == monitorId) set.Add(e.ItemId);
        return set;
    }
}

/// <summary>One ad monitor, as the screen client sees it.</summary>
public sealed record AdMonitorView(
    // The display's own monitor id.
    string Id,
    string Name,
    // Operator master switch.
    bool Enabled,
    AdPause? Pause,
    // Servable slides.
    int Slides,
    // The carousel: item ids in rotation order.
    IReadOnlyList<string> SlideItemIds);

/// <summary>An explicit, time-bounded pause of the ad display.</summary>
public sealed record AdPause(
    // Absent = until resumed.
    DateTimeOffset? Until,
    // One of AdReasons.Pause, or free text.
    string Reason,
    DateTimeOffset? At);

/// <summary>Hide one item — on one monitor, or on the whole location when MonitorId is null.</summary>
public sealed record AdExclusion(
    string ItemId,
    string? MonitorId,
    DateTimeOffset? Until,
    string Reason,
    DateTimeOffset? At);

/// <summary>What a monitor is showing right now.</summary>
public enum AdMonitorStatus
{
    /// <summary>Rotating slides.</summary>
    Playing,
    /// <summary>Paused by its own pause or a whole-location pause.</summary>
    Paused,
    /// <summary>Switched off.</summary>
    Off,
}

/// <summary>
/// Sanctioned pause/exclusion reasons for the operator to pick from rather
/// than free-typing.
/// </summary>
public static class AdReasons
{
    public static readonly string[] Pause = ["inspection", "incident", "other"];
    public static readonly string[] Exclusion = ["sold_out", "inspection", "other"];
}

/// <summary>A pause duration choice: until switched back on by hand, one hour, or to the end of the day.</summary>
public enum AdDuration { Manual, Hour, Day }
