namespace Garvora.Pos.Money;

/// <summary>What an approval prompt is asked for.</summary>
public enum ApprovalKind {
    /// <summary>
    /// Each value names the reason passed to RequestApprovalAsync.
    /// </summary>
    Discount,
    Void,
    Refund,
    DebtLimit,
    Reprint,
    Restriction,
}
