namespace Garvora.Pos.Money;

/// <summary>A cash movement in or out of the drawer.</summary>
public enum CashMovementType {
    /// <summary>
    /// Drop is a separate movement type from PayOut.
    /// </summary>
    PayIn,
    PayOut,
    Drop,
}

/// <summary>How counted cash compares with the expected amount.</summary>
public enum DiscrepancyKind {
    /// <summary>
    /// Shortage and Overage compare counted cash against the expected amount.
    /// </summary>
    Exact,
    Shortage,
    Overage,
}
