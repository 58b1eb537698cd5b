using System.Runtime.CompilerServices;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Payload for the optional <c>telemetry_dropped</c> SDK-health event.
/// Emitted periodically — at flush intervals or on
/// explicit drain — when the SDK has any buffer-eviction activity to
/// report.
///
/// <para>The cumulative <see cref="Dup"/>, <see cref="Rate"/>, and
/// <see cref="Size"/> counters are set by the emission site
/// (MasterChief) from its monotonic drop counters. Dup = duplicate
/// <c>insert_id</c> rejected at ingest; Rate = RateLimiter at-cap
/// drop; Size = byte-cap pre-flight-eviction loop hit a &gt;2×
/// sanity-cap anomaly. Counters are NEVER reset; the server computes
/// per-window deltas at query time.</para>
///
/// <para>Five byte-layer fields are populated
/// by <c>PhiStore.TelemetryCountersAsync</c> at the same drain site
/// MasterChief uses for <see cref="TelemetryDroppedPayload"/>. All
/// are nullable init-only properties so older emission paths (and
/// any caller that builds <see cref="TelemetryDropped"/> directly, e.g.
/// older tests) continue to serialize identically — null fields are
/// omitted from the wire JSON via
/// <c>System.Text.Json.JsonIgnoreCondition.WhenWritingNull</c> on the
/// consumer side. The v2 derived metrics computed at scheduler dispatch
/// (HealingScheduler in CapCom) read them.</para>
/// </summary>
/// <param name="Dup">Cumulative duplicate-rejection count.</param>
/// <param name="Rate">Cumulative rate-limit drop count.</param>
/// <param name="Size">Cumulative byte-cap drop count.</param>
public sealed record TelemetryDropped(
    int Dup,
    int Rate,
    int Size)
{
    /// <summary>Adapter's <c>MaxBufferBytes</c> at the moment
    /// of emission. Static per-adapter; included in the heartbeat so
    /// CapCom can reconstruct per-SDK pause threshold (<c>80% × budget</c>)
    /// without out-of-band configuration.</summary>
    public int? Budget { get; init; }

    /// <summary>Count of records evicted by
    /// <c>EnforceByteCapAsync</c> since process start. Cumulative.</summary>
    public int? Evicted { get; init; }

    /// <summary>Count of records dropped by
    /// <c>PruneExpiredAsync</c> since process start. Cumulative.</summary>
    public int? Expired { get; init; }

    /// <summary>Count of records dropped via the
    /// permanent-drop branch (row-isolated 4xx, malformed envelopes...)
    /// since process start. Cumulative.</summary>
    public int? Permanent { get; init; }

    /// <summary>F2 virtual-twin counter:
    /// <c>RetryRange</c> actions taken.</summary>
    public int? V2WouldRetry { get; init; }

    /// <summary>F2 virtual-twin counter:
    /// <c>PauseBlock</c> actions taken.</summary>
    public int? V2WouldPause { get; init; }

    /// <summary>F2 virtual-twin counter:
    /// applicant-of-record &gt; threshold branch (<c>EvictWire</c> or
    /// <c>EvictDbFootprint</c>).</summary>
    public int? V2WouldDrop { get; init; }

    /// <summary>F2 virtual-twin counter:
    /// <c>KeepEscalate</c> branch hits.</summary>
    public int? V2WouldKeep { get; init; }
}
