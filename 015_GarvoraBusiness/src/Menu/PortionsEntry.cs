namespace Garvora.Business.Menu;

/// <summary>
/// The environment's pending portion write for one item — the current attempt or the last
/// failure, with an optional retry.
/// </summary>
public sealed record PortionsWrite(
    bool Pending = false,
    PortionsFailure? Failure = null,
    Func<Task>? Retry = null);

/// <summary>
/// Parsed shared portion counters for the opened environment plus pending writes.
/// </summary>
public sealed record PortionsEntry(
    IReadOnlyDictionary<string, PortionCounter>? Counters = null,
    bool Known = false,
    bool Loading = false,
    PortionsFailure? ReadFailure = null,
    IReadOnlyDictionary<string, PortionsWrite>? Writes = null)
{
    /// <summary>
    /// Known is false here, so no counters have been read yet.
    /// </summary>
    public static readonly PortionsEntry Empty = new();

    /// <summary>
    /// A null map reads as empty; a new dictionary is built on each access.
    /// </summary>
    public IReadOnlyDictionary<string, PortionCounter> CountersMap => Counters ?? new Dictionary<string, PortionCounter>();
    public IReadOnlyDictionary<string, PortionsWrite> WritesMap => Writes ?? new Dictionary<string, PortionsWrite>();

    /// <summary>
    /// Returns null when the item has no counter row.
    /// </summary>
    public PortionCounter? Of(string itemId) => CountersMap.GetValueOrDefault(itemId);

    public PortionsWrite? WriteOf(string itemId) => WritesMap.GetValueOrDefault(itemId);
}
