using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Business.Orders;

/// <summary>How the device signals a new arrival.</summary>
public enum ArrivalSoundMode { Off, Once, Repeat }

public static class ArrivalSoundModes
{
    /// <summary>Silent is 0 in <see cref="ArrivalSoundMode"/>, but the default is <c>Once</c>.</summary>
    public const ArrivalSoundMode Default = ArrivalSoundMode.Once;

    public static IReadOnlyList<ArrivalSoundMode> All { get; } = [ArrivalSoundMode.Off, ArrivalSoundMode.Once, ArrivalSoundMode.Repeat];

    /// <summary>The stored key for the mode.</summary>
    public static string Key(this ArrivalSoundMode m) => m switch
    {
        ArrivalSoundMode.Off => "off",
        ArrivalSoundMode.Repeat => "repeat",
        _ => "once",
    };

    /// <summary>
    /// Input is trimmed and case-folded. Null, empty or unknown keys read as Once, matching
    /// Default, and Key writes "once" for any undefined value.
    /// </summary>
    public static ArrivalSoundMode FromKey(string? key) => key?.Trim().ToLowerInvariant() switch
    {
        "off" => ArrivalSoundMode.Off,
        "once" => ArrivalSoundMode.Once,
        "repeat" => ArrivalSoundMode.Repeat,
        _ => ArrivalSoundMode.Once,
    };
}

/// <summary>One order's id, status and size, as the arrival dedupe needs to see it.</summary>
public sealed record ArrivalEntry(string OrderId, string Status, int ItemsCount, double TotalAmount);

public static class OrderArrivals
{
    /// <summary>True for an order with an id, a status of "placed" or "new", and at least one item or a positive
    /// total.</summary>
    public static bool IsAwaiting(ArrivalEntry e) =>
        !string.IsNullOrWhiteSpace(e.OrderId) && Awaiting.Contains((e.Status ?? "").Trim().ToLowerInvariant())
        && (e.ItemsCount > 0 || e.TotalAmount > 0);

    private static readonly HashSet<string> Awaiting = ["placed", "new"];
}

/// <summary>Tracks which awaiting orders have been seen and decides when the arrival sound should ring.</summary>
public sealed class OrderArrivalTracker(long repeatIntervalMs = OrderArrivalTracker.RepeatIntervalMs)
{
    /// <summary>Default interval between repeat rings.</summary>
    public const long RepeatIntervalMs = 10_000;

    private HashSet<string>? _known;
    private long? _lastRingAt;

    /// <summary>Order ids that still ring in Repeat mode until acknowledged.</summary>
    public IReadOnlySet<string> PendingIds => _pending;

    /// <summary>True once the first feed has been seen.</summary>
    public bool Baselined => _known != null;

    /// <summary>First call = bootstrap (rings nothing, <c>known</c> = the awaiting ids, any mode incl. Off). Every later
    /// call: ids not in <c>known</c> are new and go to <c>Arrived</c>; in Repeat mode they join pending; <c>Ring</c> is
    /// set when something arrived, the mode is not Off and sound is audible.</summary>
    public Step OnFeed(IEnumerable<ArrivalEntry> entries, ArrivalSoundMode mode, long nowMs, bool audible = true)
    {
        var ids = entries.Where(OrderArrivals.IsAwaiting).Select(e => e.OrderId.ToLowerInvariant()).ToList();
        var apiSet = ids.ToHashSet();
        // Pending is cut down to ids still awaiting in this feed, even before the baseline. An
        // order that is no longer "placed"/"new" stops repeating without Acknowledge.
        _pending.IntersectWith(apiSet);
        // The first feed only records what already waits, so orders present at start-up never
        // ring.
        if (_known == null) { _known = apiSet; return new([], false); }
        // Add is false for ids already known, so each id arrives at most once, and duplicates in
        // one feed count once. Known never shrinks, so an order that drops out and comes back does
        // not ring again.
        var arrived = ids.Where(id => _known.Add(id)).ToList();
        // In Off mode, arrivals are still reported and become known, so turning sound on later
        // does not ring them.
        if (arrived.Count == 0 || mode == ArrivalSoundMode.Off) return new(arrived, false);
        if (mode == ArrivalSoundMode.Repeat) _pending.UnionWith(arrived);
        // Pending is joined before the audible check, so a muted Repeat arrival still rings on a
        // later tick once sound is audible.
        if (!audible) return new(arrived, false);
        // Stamping here makes the next tick wait a full interval. With 10000 ms, a ring at 1000
        // means a tick at 9000 is silent and a tick at 11000 rings.
        _lastRingAt = nowMs;
        return new(arrived, true);
    }

    /// <summary>Repeat heartbeat — throttled to the repeat interval via <c>lastRingAt</c>. Only <c>Repeat</c> mode with
    /// sound on and pending work rings.</summary>
    public bool OnTick(ArrivalSoundMode mode, long nowMs, bool audible = true)
    {
        if (mode != ArrivalSoundMode.Repeat || !audible || _pending.Count == 0) return false;
        // With no ring yet, the first eligible tick rings at once.
        if (_lastRingAt is { } last && nowMs - last < repeatIntervalMs) return false;
        _lastRingAt = nowMs;
        return true;
    }

    /// <summary>Removes the order from pending so the repeat stops.</summary>
    public void Acknowledge(string orderId) => _pending.Remove(orderId.ToLowerInvariant());

    /// <summary>Switching away from Repeat clears pending; staying in Repeat keeps it.</summary>
    public void OnModeChanged(ArrivalSoundMode mode)
    {
        if (mode != ArrivalSoundMode.Repeat) _pending.Clear();
    }

    private readonly HashSet<string> _pending = [];

    /// <summary>Outcome of one <see cref="OnFeed"/> step.</summary>
    public sealed record Step(IReadOnlyList<string> Arrived, bool Ring);
}
