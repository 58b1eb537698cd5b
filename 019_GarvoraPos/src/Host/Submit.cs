namespace Garvora.Pos.Host;

/// <summary>
/// What pressing the action button means, given the mode, an in-progress edit
/// and whether any new lines are queued.
/// </summary>
public enum SubmitKind {
    /// <summary>An edit or a queued line: send what is new to the kitchen.</summary>
    SendNew,

    /// <summary>An empty cart with a pending bill: charge the open order.</summary>
    Charge,

    /// <summary>A parked bill with nothing changed: send it to the kitchen.</summary>
    SendToKitchen,
}

/// <summary>What the operator is shown for one line the kitchen already has.</summary>
public enum SentLineStatus {
    /// <summary>
    /// Each value is what the operator sees for a line the kitchen already has, not the bill's
    /// state.
    /// </summary>
    New,
    Preparing,
    Ready,
    Served,
    Cancelled,
}
