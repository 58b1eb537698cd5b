/*
 * Defines the data kept for queued telemetry events and for delivery state: a wrapper that pairs
 * an event with its priority, enqueue time, series mark, size and disk flag, and an immutable
 * record of pause, attempt, downgrade and daily budget values.
 */
namespace Garvora.Core.Telemetry;

using System.Collections.Concurrent;
using System.Text.Json;

public sealed record TelemetrySeriesMark(string SeriesId, int Sequence, long Cumulative, long WindowStart);

/// <summary>Additive inner wrapper for a queued event's grouping metadata.</summary>
public sealed class TelemetryQueued
{
    public required TelemetryEvent Event { get; init; }
    public TelemetryPriority Priority { get; init; }
    public long EnqueuedAt { get; init; }
    public TelemetrySeriesMark? Series { get; set; }
    public long Bytes { get; set; }
    public bool OnDisk { get; set; }
    public string Id => Event.Id;

    /// <summary>
    /// Builds a TelemetryQueueItem from Id, Priority, EnqueuedAt and Bytes only, so Series and
    /// OnDisk are left out.
    /// </summary>
    public TelemetryQueueItem AsQueueItem() =>
        new(Id, Priority, EnqueuedAt, Bytes);
}

/// <summary>Persistent pause, quota, and downgrade state.</summary>
public sealed record TelemetryDeliveryState
{
    public long PauseUntil { get; init; }
    public int Attempt { get; init; }
    public long DowngradedUntil { get; init; }
    public string? BudgetDay { get; init; }
    public int BudgetTotal { get; init; }
    public int BudgetFatal { get; init; }
    /// <summary>
    /// Only the property is init-only, so a with-expression copy shares this same dictionary
    /// instance, and changing its entries affects both records.
    /// </summary>
    public Dictionary<string, int> BudgetPerFp { get; init; }
    public string? Projection { get; init; }
    /// <summary>When the current enforcement note was first seen.</summary>
    public long EnforceSeenAt { get; init; }
}
