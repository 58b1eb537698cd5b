namespace Garvora.Business.Menu;

/// One queued intent to stop an option of an item, keyed by [Key], with its per-location stops in [Locs].
public sealed record QueuedOptionStop
{
    public required string ItemId { get; init; }
    public string Owner { get; init; } = "";
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string? CategoryId { get; init; }
    public required string Key { get; init; }
    /// <summary>
    /// Each instance gets its own empty dictionary, so two records built with defaults differ under
    /// ==; compare them with SameAs.
    /// </summary>
    public IReadOnlyDictionary<string, QueuedStop> Locs { get; init; } = new Dictionary<string, QueuedStop>();
    public long QueuedAtMs { get; init; }

    /// Value equality with [Locs] compared by content rather than by reference.
    public bool SameAs(QueuedOptionStop o) =>
        this with { Locs = o.Locs } == o
        && Locs.Count == o.Locs.Count
        && Locs.All(kv => o.Locs.TryGetValue(kv.Key, out var stop) && stop == kv.Value);
}
