namespace Garvora.Pos.Card;

/// <summary>
/// Card-charge state model.
///
/// Charge identity is always <c>(CashierSessionId, LocalChargeSequence)</c>.
/// A checkout order cannot complete while this charge is unresolved.
///
/// Transitions:
///
///   Idle ──begin-charge──► Charging ──SUCCESS──► Idle/Reconciling
///                               │
///                               ├──terminal-declined──► Declined
///                               ├──timeout/cancel──► Unknown ──recovery──► SUCCESS/Idle
///                               └──operator-manual──► Manual ──explicit-approval──► Idle/Reconciling
/// </summary>
public abstract record CardChargeState
{
    private CardChargeState()
    {
    }

    // ----- Idle: no outstanding charge -----
    /// <summary>Settled idle: no charge in flight for this session.</summary>
    public sealed record Idle : CardChargeState
    {
        /// <summary>Singleton Idle state instance.</summary>
        public static Idle Instance { get; } = new();
    }

    // ----- Charging: terminal busy; charge in flight -----
    /// <summary>Terminal is busy with an in-flight charge.</summary>
    public sealed record Charging(
        string TerminalName,
        long AmountMinor,
        string Currency) : CardChargeState;

    // ----- Reconciling: standalone terminal records approved sale; net pending upload -----
    /// <summary>Standalone terminal recorded the approved sale; server upload
    /// pending. Checkout remains BLOCKED until the server confirms.</summary>
    public sealed record Reconciling(
        string TerminalName) : CardChargeState;

    // ----- Declined: terminal-declined; no sale occurred -----
    /// <summary>Terminal-declined; no sale occurred.
    /// <paramref name="Unavailable"/> is true when the terminal backend is not
    /// registered (driver missing / backend unavailable).</summary>
    public sealed record Declined(
        string TerminalName,
        string Reason,
        bool Unavailable = false,
        bool CanRetry = true) : CardChargeState;

    // ----- Unknown: outcome uncertain; recovery required -----
    /// <summary>Outcome uncertain; recovery required before checkout may proceed.</summary>
    public sealed record Unknown(
        string TerminalName,
        long AmountMinor,
        string Currency) : CardChargeState;

    // ----- Manual: operator-entered fallback; unauthorized until attendant approval -----
    /// <summary>Operator-entered manual fallback; unauthorized until attendant approval.
    /// Counted as SEPARATE manual evidence, NOT as approved external-terminal evidence.</summary>
    public sealed record Manual(
        string TerminalName,
        long AmountMinor,
        string Currency) : CardChargeState;

    // ----- Recovery: explicit recovery in-flight -----
    /// <summary>Explicit recovery in-flight; terminal state check already performed
    /// and returned unknown.</summary>
    public sealed record Recovery(
        PosChargeJournalEntry Entry,
        RecoveryStage Stage) : CardChargeState;

    /// <summary>The charge journal could not be written or read; no card charge starts until it is.</summary>
    public sealed record JournalFault(
        string TerminalName,
        JournalFaultKind Kind,
        string? Detail = null) : CardChargeState;
}
