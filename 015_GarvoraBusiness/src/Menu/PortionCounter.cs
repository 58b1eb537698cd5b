namespace Garvora.Business.Menu;

/// <summary>
/// One item's shared count (<c>users/{uid}/locations/{locationId}/commerce/portion-counters.json</c>,
/// item-keyed, branch-wide). Available = <see cref="Left"/>; <see cref="Set"/> and
/// <see cref="SetAt"/> record the last manual set. Values are doubles because sized rows
/// may scale a count by fractional quantities.
/// </summary>
public sealed record PortionCounter(
    double Left,
    double Set,
    string SetAt,
    string? By = null,
    string? ExhaustedAt = null)
{
    /// <summary>
    /// Zero or negative counts as exhausted; ExhaustedAt is not consulted here.
    /// </summary>
    public bool Exhausted => Left <= 0;
};
