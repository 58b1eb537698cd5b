namespace Garvora.Tsd.Stocktake;

public sealed partial record StEvent
{
    /// <summary>An absolute count (<see cref="Set"/>) rather than an addition.</summary>
    public bool IsCount => Set is not null;
}
