/*
 * Immutable picking state: each line's quantities with derived remaining and to-check amounts, a
 * closed accept/reject verdict carrying scan feedback, and a navigation cursor. Line equality is
 * customized so substitute dictionaries compare by content.
 */
using Garvora.Scan; // TsdScanEventClass

namespace Garvora.Tsd.Picking;

/// <summary>
/// One line of the line basket.
/// </summary>
public sealed record PickLineState(
    string LineId,
    double Qty,
    double Required,
    double Picked,
    double ShortOpen,
    double ShortAccepted,
    IReadOnlyDictionary<string, double> SubstitutePending,
    IReadOnlyDictionary<string, double> SubstituteAccepted,
    double Checked,                      // counted at the target place
    bool Cancelled,
    double Covered,
    bool PendingDecision,
    bool Done,
    bool CheckedOk,
    double ReturnQty)
{
    /// <summary>
    /// Required minus covered, open shortage and pending substitutes, floored at zero; e.g. 10 − 6
    /// − 1 − 2 = 1, while Covered 12 gives 0.
    /// </summary>
    public double Remaining => PickingLogic.Round6(
        Math.Max(0, Required - Covered - ShortOpen - SubstitutePending.Values.Sum()));
    /// <summary>
    /// Covered quantity not yet counted at the target place; e.g. Covered 5, Checked 2 gives 3.
    /// </summary>
    public double ToCheck => PickingLogic.Round6(Math.Max(0, Covered - Checked));

    /// <summary>
    /// Replaces the record's generated equality, which would compare the dictionaries by reference;
    /// double.Equals also treats NaN as equal to NaN.
    /// </summary>
    public bool Equals(PickLineState? o) =>
        o is not null
        && LineId == o.LineId
        && Qty.Equals(o.Qty)
        && Required.Equals(o.Required)
        && Picked.Equals(o.Picked)
        && ShortOpen.Equals(o.ShortOpen)
        && ShortAccepted.Equals(o.ShortAccepted)
        && Same(SubstitutePending, o.SubstitutePending)
        && Same(SubstituteAccepted, o.SubstituteAccepted)
        && Checked.Equals(o.Checked)
        && Cancelled == o.Cancelled
        && Covered.Equals(o.Covered)
        && PendingDecision == o.PendingDecision
        && Done == o.Done
        && CheckedOk == o.CheckedOk
        && ReturnQty.Equals(o.ReturnQty);

    /// <summary>
    /// With equal counts and unique keys, every key of a matching in b means the key sets are
    /// identical.
    /// </summary>
    private static bool Same(IReadOnlyDictionary<string, double> a, IReadOnlyDictionary<string, double> b) =>
        a.Count == b.Count && a.All(e => b.TryGetValue(e.Key, out var c) && c.Equals(e.Value));

    /// <summary>
    /// Hashes only a subset of fields; records that are equal always agree on these, so hashing
    /// stays consistent.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(LineId, Picked, Covered, Done);
}

/// <summary>
/// The verdict of a picking assignment.
/// </summary>
public abstract record PickVerdict
{
    /// <summary>
    /// The private constructor stops outside derivation, leaving Accept and Reject as the only
    /// verdicts.
    /// </summary>
    private PickVerdict() { }

    public sealed record Accept(TsdScanEventClass Feedback) : PickVerdict;

    /// <summary>Rejection with a reason code and the scan feedback.</summary>
    public sealed record Reject(string Code, TsdScanEventClass Feedback) : PickVerdict;
}

/// <summary>
/// Desk navigation state of the picking basket.
/// </summary>
public sealed record PickCursor(
    string? Cell = null,
    int? PlaceNo = null,
    string? SubstituteFor = null,
    IReadOnlySet<string>? Skipped = null,
    string? Focus = null)
{
    /// <summary>
    /// Returns a new empty set on each call while Skipped is null.
    /// </summary>
    public IReadOnlySet<string> SkippedSet => Skipped ?? new HashSet<string>();
}
