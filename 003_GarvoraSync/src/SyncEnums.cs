/*
 * Collects the sync layer's enums: bridge probe results, command states, local-copy domains and
 * states, delta outcomes, LAN entry states and roles, PIN outcomes, banner tones and queue kinds.
 * No member has an explicit value, so each takes its declaration index from 0, and reordering
 * changes the numbers.
 */
namespace Garvora.Sync;

public enum BridgeProbeResult
{
    Bridge,
    Foreign,
    NotGarvora,
    NotBridge,
    Refused,
    Timeout,
    Unreachable
}

/// <summary>
/// Pending is 0 and Uncertain is 5.
/// </summary>
public enum CommandState
{
    Pending,
    Submitted,
    Applied,
    Rejected,
    Conflict,
    Uncertain
}

public enum CopyDomain
{
    Catalog,
    Tables,
    Orders,
    Staff,
    Profile,
    CashShift,
    Stock
}

public enum CopyState
{
    Fresh,
    Cached,
    Empty,
    Failed
}

public enum DeltaOutcome
{
    Applied,
    Duplicate,
    NeedsSnapshot,
    NoSnapshot
}

public enum LanEntryState
{
    Open,
    Applied,
    Rejected
}

public enum LanRole
{
    Stopped,
    Searching,
    Leader,
    Follower
}

public enum PinOutcome
{
    Committed,
    Unchanged,
    KeptPrevious
}

public enum SyncBannerTone
{
    Info,
    Warning,
    Error
}

public enum SyncQueueKind
{
    Waiting,
    Confirming,
    CheckingPayment,
    Rejected,
    Conflict,
    Quarantined
}
