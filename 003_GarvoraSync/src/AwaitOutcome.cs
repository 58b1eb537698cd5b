namespace Garvora.Sync;

/// <summary>The outcome of awaiting ONE idempotency-keyed command (the T-04b boundary value).</summary>
public abstract record AwaitOutcome
{
    /// <summary>
    /// The private constructor closes the hierarchy, so the nested records are the only outcomes
    /// and a switch over them can be exhaustive.
    /// </summary>
    private AwaitOutcome() { }

    /// <summary>The command applied server-side: stored receipt 2xx (R13-4) with no effect-uncertain
    /// marker OR a convenience-flag attestation (same safety basis).</summary>
    public sealed record Applied(string OperationId) : AwaitOutcome;

    /// <summary>Rode the shared path to a deadline / infra stop without a verdict — retry-able;
    /// never collapses to <c>Rejected</c>.</summary>
    public sealed record Pending(string OperationId, string Detail) : AwaitOutcome;

    /// <summary>First-run, write was ACCEPTED, then a non-convenience infra error landed ON the admit
    /// frame (ED1). Journal state is still <c>Inflight</c> — only this outcome type distinguishes
    /// from <c>Pending</c>. FINANCIAL callers must surface this; never end the attempt as a clean failure.</summary>
    public sealed record PaymentUncertain : AwaitOutcome;

    /// <summary>A definitive rejection from a verdict frame: <c>code</c> + conflict flag. A
    /// non-convenience infra error from a RETRY frame (the command had applied before) lands here —
    /// infra only ever excuses its own frame (IE9).</summary>
    public sealed record Rejected(string OperationId, string Code, bool Conflict) : AwaitOutcome;

    /// <summary>The record is quarantined — an operator barrier (additive case, review-fix v4
    /// Part 3 B3): infra stalls are NEVER terminal and must stay provably pending, so a quarantined
    /// record resolves to its own outcome rather than spinning as <c>Pending</c> or being forced
    /// through <c>Rejected</c>'s rejection-code arm.</summary>
    public sealed record Quarantined(string OperationId, string Reason) : AwaitOutcome;

    /// <summary>The verdict frame's journal write failed — the verdict was NOT durable; NOT applied.</summary>
    public sealed record WriteFailed(string Message) : AwaitOutcome;

    /// <summary>The request contract itself was violated (missing canonical id, bad budget, CAS loss).</summary>
    public sealed record Invalid(string Message) : AwaitOutcome;
}
