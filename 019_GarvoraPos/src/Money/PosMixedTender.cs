namespace Garvora.Pos.Money;

/// <summary>Cash and card parts of a mixed payment.</summary>
public sealed record PosMixedTender(double Cash, double Card)
{
    /// <summary>
    /// Rounded the same way as each part, so comparing against the bill total is not thrown off by
    /// float drift.
    /// </summary>
    public double Total => PosMixed.Round2(Cash + Card);
}
