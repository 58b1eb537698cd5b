namespace Garvora.Core.Resources;

/// <summary>
/// Single authority behind resource-budget policy. Consumers ask the profile before spending
/// CPU, memory, network, process, or new render work; the profile folds in platform usage,
/// memory/process/resource-manager caps, thermal, lifecycle, and low-memory notifications
/// into one immutable snapshot, re-decided no more than once per second.
/// </summary>
public interface IResourceProfile
{
    /// <summary>Current snapshot: the budget plus every signal it is derived from.</summary>
    ResourceBudget Current { get; }

    /// <summary>Raised when an observed input changed and the folded decision differs from the
    /// previous one. Never raised for a bare usage sample: usage feeds the next snapshot, so a
    /// steady 94% on a small host cannot spin an event loop.</summary>
    event EventHandler<ResourceProfileChangedEventArgs>? Changed;
}
