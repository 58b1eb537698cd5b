namespace Garvora.Sync;

/// <summary>
/// Fan one schedule/kick out to SEVERAL <see cref="IWakeScheduler"/>s as ONE. Pure fan-out, in the given
/// order — no timing judgement here.
/// </summary>
public sealed class CompositeWakeScheduler : IWakeScheduler
{
    /// <summary>
    /// The array is held as passed. Each call reaches the parts in order, and a throw from one
    /// skips those after it.
    /// </summary>
    private readonly IWakeScheduler[] parts;

    /// <summary>Compose <paramref name="parts"/> (in the given order).</summary>
    public CompositeWakeScheduler(params IWakeScheduler[] parts) => this.parts = parts;

    /// <inheritdoc />
    public void Kick() { foreach (var p in parts) p.Kick(); }

    /// <inheritdoc />
    public void At(long epochMs) { foreach (var p in parts) p.At(epochMs); }
}
