namespace Garvora.Print.Bridge;

/// <summary>
/// Fan-out result plus pairing failures. Exception protocol: any possible
/// non-exception result is an enum-like variant, not an exception; reserve
/// exceptions for truly unrecoverable faults.
/// </summary>
public abstract record BridgePrintOutcome
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so a
    /// switch over these variants is exhaustive within this assembly's view.
    /// </summary>
    private BridgePrintOutcome()
    {
    }

    /// <summary>Printed via the bridge directly (a registered LAN printer).</summary>
    public sealed record Printed : BridgePrintOutcome
    {
        /// <summary>
        /// Payload-free variants share one instance; record equality still compares by type, so a
        /// fresh instance would also match.
        /// </summary>
        public static readonly Printed Instance = new();
    }

    /// <summary>Suppressed: an identical job already printed within the window.</summary>
    public sealed record Deduped : BridgePrintOutcome
    {
        public static readonly Deduped Instance = new();
    }

    /// <summary>
    /// No bridge/LAN coverage — the app falls back to the phone-direct printer.
    /// An unfound entry is configuration (not coverage), degrades to this too.
    /// </summary>
    public sealed record NoPrinter : BridgePrintOutcome
    {
        public static readonly NoPrinter Instance = new();
    }

    /// <summary>Rejected by the transport allowlist.</summary>
    public sealed record Rejected(string Reason) : BridgePrintOutcome;

    /// <summary>Pairing's cert is not the one pinned at pairing.</summary>
    public sealed record CertChanged(string Presented) : BridgePrintOutcome;

    /// <summary>
    /// A LAN target is covered and refused/failed a REAL job — deterministic,
    /// no cloud retry. Distinct from RETRYABLE <see cref="Unreachable"/>.
    /// </summary>
    public sealed record Failed(string Reason) : BridgePrintOutcome;

    /// <summary>Retryable LAN unreachable (offline, or the bridge relay PC is off) — cloud fallback.</summary>
    public sealed record Unreachable(string Reason) : BridgePrintOutcome;

    /// <summary>
    /// Carries no reason, unlike the failure variants; the job is held on the PC rather than
    /// printed or refused.
    /// </summary>
    public sealed record QueuedOnPc : BridgePrintOutcome
    {
        public static readonly QueuedOnPc Instance = new();
    }
}
