namespace Garvora.Pos.Card;

/// <summary>Quiet transport to nexi-station. No toast, ticket or button state lives here — the shell
/// hears only what the reconciler tells it explicitly.</summary>
public interface ITerminalTransport {
    /// <summary>
    /// Each call takes a cancellation token that defaults to none.
    /// </summary>
    Task<TerminalAvailability> StatusAsync(CancellationToken ct = default);
    Task<TerminalOutcome<TerminalChargeResult>> ChargeAsync(TerminalChargeRequest req, CancellationToken ct = default);
    /// <summary>
    /// Looks up a past charge by operation and device id, used when its outcome was not seen.
    /// </summary>
    Task<TerminalOutcome<TerminalTransactionStatus>> ReconcileAsync(string opId, string deviceId, CancellationToken ct = default);
}

/// <summary>
/// Recovery of a charge whose result was not seen: still checking, found approved, or still
/// unknown.
/// </summary>
public enum RecoveryStage { Checking, Approved, Unknown }
/// <summary>
/// Same members as Catalog.TerminalTippingMode but a separate type; the two do not convert to each
/// other.
/// </summary>
public enum TerminalTippingMode { Auto, On, Off }
