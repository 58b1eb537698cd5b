/*
 * Declares the card-terminal contracts. ITerminalTransport offers status, charge and reconcile
 * calls, and each one takes a cancellation token that defaults to none. The enums cover charge
 * actions, terminal and journal states, offline payment and recovery. Members are numbered from
 * zero in the order they are declared.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Pos.Icons;

namespace Garvora.Pos.Card;

public enum CardChargeAction
{
    Retry,
    OtherMethod,
    OperatorPaid,
    OperatorNotPaid,
    RecoveryPaid,
    RecoveryNotPaid,
    RecoveryDismissApproved,
    RecoveryHide,
    JournalSetAside,
}

public enum CardTerminalStatus { None, Available, Unreachable }

public interface ITerminalTransport
{
    Task<TerminalAvailability> StatusAsync(CancellationToken ct = default);
    Task<TerminalOutcome<TerminalChargeResult>> ChargeAsync(TerminalChargeRequest req, CancellationToken ct = default);
    /// <summary>
    /// Takes opId before deviceId. IHoldBridge.VoidAsync takes deviceId first, so check the
    /// position of each string at every call site.
    /// </summary>
    Task<TerminalOutcome<TerminalTransactionStatus>> ReconcileAsync(string opId, string deviceId, CancellationToken ct = default);
}

public enum JournalFaultKind { WriteFailed, ReadFailed, Corrupt, NotConfigured }

public enum JournalReadStatus { Missing, Valid, Corrupt, Unreadable }

public enum OfflinePayStatus { Accepted, Refused, NeedsReconciliation, Closed, Busy }

public enum RecoveryStage { Checking, Approved, Unknown }
