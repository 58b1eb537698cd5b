namespace Garvora.Pos.Money;

/// <summary>
/// How a supplier-invoice payment ended.
/// </summary>
public enum PayableOutcome {
    /// <summary>Money moved here; the ledger took the row.</summary>
    Posted,

    /// <summary>This payment_id already landed.</summary>
    Duplicate,

    /// <summary>The server refuses the actions.payables grant.</summary>
    NoRights,

    /// <summary>The counterparty is not a supplier the money can move to.</summary>
    NotSupplier,

    /// <summary>No answer: the row is kept locally and waits for a retry.</summary>
    Offline,

    /// <summary>Any other failure.</summary>
    Failed,
}
