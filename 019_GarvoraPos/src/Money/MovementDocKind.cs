namespace Garvora.Pos.Money;

/// <summary>Which of the two movement documents a repayment saga resumes.</summary>
public enum MovementDocKind {
    /// <summary>
    /// The two values name which movement document a repayment saga resumes.
    /// </summary>
    Supplier,

    Deposit,
}
