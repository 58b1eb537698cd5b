namespace Garvora.Pos.Taking;

/// <summary>How added items reach the bill.</summary>
public enum AddItemsMode {
    /// <summary>
    /// Live sends each added item to the bill; Draft holds them.
    /// </summary>
    Live,
    Draft,
}

/// <summary>Why two bills cannot be merged.</summary>
public enum MergeBlock {
    /// <summary>Either bill is a charged receipt.</summary>
    Terminal,
    /// <summary>Either bill came from an aggregator.</summary>
    Aggregator,
    /// <summary>A bill taking the other would silently drop its payment lines.</summary>
    HasPartials,
    /// <summary>A prepayment never joins another bill.</summary>
    HasAdvances,
    /// <summary>A bill with a corporate-redemption marker must not be surrendered.</summary>
    CorporateRedeem,
    /// <summary>A bill with a loyalty-redemption marker must not be surrendered.</summary>
    LoyaltyRedeem,
    /// <summary>Linked-child bills stay attached to their master.</summary>
    FamilyChild,
    /// <summary>A bill with an online payment must not be surrendered.</summary>
    OnlinePayment,
    /// <summary>
    /// Empty is checked alongside the other merge refusals.
    /// </summary>
    Empty,
    /// <summary>No held bill with that id.</summary>
    NotFound,
}

/// <summary>Refusals of a singled-out-line writeoff pick.</summary>
public enum PosWriteoffBlock {
    /// <summary>A charged receipt cannot lose an item.</summary>
    Order,
    /// <summary>Nothing singled, or nothing left after marking.</summary>
    Empty,
}

/// <summary>What to do with the existing served rows when a bill is voided.</summary>
public enum VoidDisposition {
    /// <summary>
    /// Waste or Return applies to the served rows already on the voided bill.
    /// </summary>
    Waste,
    Return,
}

/// <summary>
/// Refusals of a whole-line move, checked before anything touches the bills.
/// </summary>
public enum LineMoveError {
    /// <summary>
    /// Checked before any bill is touched, so a refusal leaves both bills unchanged.
    /// </summary>
    Empty,
    NotFound,
    /// <summary>
    /// Qty is its own refusal, apart from a missing or empty line.
    /// </summary>
    Qty,
}
