/*
 * Classifies a position's accepted quantity against its expected quantity.
 */
namespace Garvora.Tsd.Egais;

public sealed record PositionProgress(
    EgaisPosition Position,
    double Accepted,
    IReadOnlyList<string> MissingMarks)
{
    public double Expected => Position.QuantityNumber;

    /// <summary>
    /// Checked in order: Accepted 0 of 5 is Waiting, and 0 of 0 is Complete.
    /// </summary>
    public PositionState State =>
        Accepted <= 0 && Expected > 0 ? PositionState.Waiting
        : Accepted < Expected ? PositionState.Partial
        : Accepted > Expected ? PositionState.Over
        : PositionState.Complete;
}
