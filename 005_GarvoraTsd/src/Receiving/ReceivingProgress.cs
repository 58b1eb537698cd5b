namespace Garvora.Tsd.Receiving;

/// <summary>One row: product plan/fact and a status.</summary>
/// <param name="Key">Row key: the ProductId, or <c>?UnknownCode</c> for an unknown code.</param>
/// <param name="ProductId">The product, or null for an unknown code.</param>
/// <param name="UnknownCode">The unknown code, or null.</param>
/// <param name="Plan">Planned quantity, or null (not on the order).</param>
/// <param name="Fact">Quantity fact according to the latest session.</param>
/// <param name="Status">Progress bucket.</param>
public sealed record ProgressRow(
    string Key,
    string? ProductId,
    string? UnknownCode,
    double? Plan,
    double Fact,
    RowStatus Status)
{
    /// <summary>Difference Fact − Plan (0 without a plan).</summary>
    public double Diff => Fact - (Plan ?? 0);
}

/// <summary>A snapshot of the reception document's progress.</summary>
/// <param name="Rows">Progress rows: the order first, then unknown and over-order codes.</param>
/// <param name="PlanLines">Order lines.</param>
/// <param name="DoneLines">Order lines at Match status.</param>
/// <param name="PlanUnits">Units according to the plan.</param>
/// <param name="FactUnits">Units according to facts.</param>
public sealed record ReceivingProgress(
    IReadOnlyList<ProgressRow> Rows,
    int PlanLines,
    int DoneLines,
    double PlanUnits,
    double FactUnits)
{
    /// <summary>Rows with status other than Match (the discrepancy sheet).</summary>
    public IReadOnlyList<ProgressRow> Discrepancies => Rows.Where(r => r.Status != RowStatus.Match).ToList();

    /// <summary>Share of done order lines; 0 without a plan.</summary>
    public double Fraction => PlanLines == 0 ? 0 : (double)DoneLines / PlanLines;
}
