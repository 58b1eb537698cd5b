namespace Garvora.Pos.Controller;

/// <summary>Where a sale stands.</summary>
public enum SalePhase {
    /// <summary>
    /// Intent is the sale before payment settles; Paid is after.
    /// </summary>
    Intent,
    Paid,
}
