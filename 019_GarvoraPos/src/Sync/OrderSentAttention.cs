namespace Garvora.Pos.Sync;

/// <summary>
/// What the operator may do with one sent-order attention alert.
/// </summary>
public enum SyncAttentionAction {
    /// <summary>Resend the current order.</summary>
    Retry,

    /// <summary>Acknowledge the alert.</summary>
    Acknowledge,

    /// <summary>Discard the correction behind the alert.</summary>
    Discard,
}

/// <summary>One refund step's state on a card.</summary>
public enum RefundStep {
    Todo,
    Sending,
    Queued,
    Done,
    /// <summary>No answer arrived; the write may or may not have landed.</summary>
    Uncertain,
    /// <summary>Refused by validation.</summary>
    Failed,
    /// <summary>Superseded before any attempt.</summary>
    Skipped,
    /// <summary>Was never part of the refund.</summary>
    NotNeeded,
}
