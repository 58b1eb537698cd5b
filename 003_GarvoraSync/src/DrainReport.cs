namespace Garvora.Sync;

/// <summary>Result of a drain pass over the journal.</summary>
public sealed record DrainReport
{
    /// <summary>
    /// Each counter tallies records settled in one pass by outcome; a record counts in at most one
    /// of them per pass.
    /// </summary>
    public int Applied { get; set; }
    public int Rejected { get; set; }
    public int Conflicts { get; set; }
    public int Uncertain { get; set; }
    public int Quarantined { get; set; }

    /// <summary>The store has no wake time: a drain stopped when records remain
    /// waiting to recover (network, capacity, quarantine). The caller schedules one
    /// retry for momentary failures; connectivity return and application start drain
    /// again regardless.</summary>
    public bool StoppedOffline { get; set; }

    /// <summary>
    /// Set when the drain stopped for lack of usable credentials rather than connectivity.
    /// </summary>
    public bool StoppedAuth { get; set; }

    /// <summary>Earliest instant (epoch ms) a quarantined retry or awaited operation
    /// should be attempted; <see langword="null"/> when there is none. NetworkTrigger
    /// and startup cover return from offline, so its naming stays generic.</summary>
    public long? NextWakeAtMs { get; set; }

    /// <summary>Another drain already ran (the drain lock was held).</summary>
    public bool Busy { get; set; }
}
