namespace Garvora.Core.Telemetry;

/// <summary>A telemetry batch envelope (the body POSTed to the telemetry endpoint).</summary>
public sealed record TelemetryBatch
{
    /// <summary>Envelope schema version (always 1 today).</summary>
    public int V { get; init; } = 1;

    /// <summary>SDK identifier string.</summary>
    public string Sdk { get; init; } = "garvora-win/1";

    /// <summary>Wall-clock Unix ms when this batch was sent.</summary>
    public long SentAt { get; init; }

    /// <summary>Ordered events (order preserved).</summary>
    public List<TelemetryEvent> Events { get; init; } = new();

    /// <summary>Truncation markers.</summary>
    public TelemetryDropped? Dropped { get; init; }
}
