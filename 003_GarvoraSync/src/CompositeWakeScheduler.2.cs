namespace Garvora.Sync;

/// <summary>
/// Composes multiple wake schedulers so the engine learns about wakes from both boundary
/// drains (software) and the OS kernel (T-16). Kick and At fan out to all schedulers.
/// </summary>
public sealed class CompositeWakeScheduler : IWakeScheduler
{
    private readonly IWakeScheduler[] _parts;

    /// <summary>
    /// The array is kept as passed, so the caller must not change it afterwards.
    /// </summary>
    public CompositeWakeScheduler(params IWakeScheduler[] parts) => _parts = parts;

    public void Kick()
    {
        // Schedulers are called in order; an exception from one stops the later ones from hearing
        // this kick.
        foreach (var p in _parts)
            p.Kick();
    }

    public void At(long epochMs)
    {
        foreach (var p in _parts)
            p.At(epochMs);
    }
}
