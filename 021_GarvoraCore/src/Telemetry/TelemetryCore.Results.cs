/*
 * Immutable result records for telemetry planning: a send plan sorting event ids into remove,
 * retry and permanent groups, queue items with their eviction and expiry outcome, and a transport
 * choice.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Core.Telemetry;

public sealed record TelemetrySendPlan
{
    public List<string> Remove { get; init; } = new List<string>();

    public List<string> Retry { get; init; } = new List<string>();

    public long? PauseUntil { get; init; }

    /// <summary>
    /// Ordinal keys match event ids by exact, case-sensitive characters.
    /// </summary>
    public Dictionary<string, int> Permanent { get; init; } = new Dictionary<string, int>(StringComparer.Ordinal);

    public bool DowngradeToV1 { get; init; }

    /// <summary>
    /// Unlike the other lists, this has no initializer and stays null unless set.
    /// </summary>
    public List<string> Degraded { get; init; }
}

public sealed record TelemetryQueueItem(string EventId, TelemetryPriority Priority, long EnqueuedAt, long Bytes, bool CounterOnly = false);

public sealed record TelemetryQueueResult(List<TelemetryQueueItem> Queue, List<string> Evicted, List<string> Expired);

public sealed record TelemetryTransportPlan(string Transport, bool ShadowPreview, string Reason)
{
    /// <summary>
    /// Matches only the exact lowercase string "v2".
    /// </summary>
    public bool V2 => Transport == "v2";
}
