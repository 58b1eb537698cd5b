namespace Garvora.Pos.Card;

/// <summary>
/// The POS's decision logic for a terminal card charge — pure, no IO: the approved vs.
/// declined/cancelled/unknown/manual/unavailable decision and the restart-time reconcile decision.
/// </summary>
public static partial class PosCardCharge
{
    /// <summary>Decides how the charge should be treated (Approved / Declined / Manual / Reconcile / Unavailable). The terminal outcome is the only trusted signal.</summary>
    public static PosChargeDecision DecideCharge(TerminalOutcome<TerminalChargeResult> outcome)
    {
        // Skipped is checked before Result, so a skipped outcome is Unavailable whatever result it
        // carries.
        if (outcome.Skipped) return new PosChargeDecision.Unavailable(outcome.Error);
        TerminalChargeResult? r = outcome.Result;
        // Manual takes priority over any Outcome value the result also carries.
        if (r?.Manual == true)
            // No card device configured — a manual outcome, not a sale.
            return PosChargeDecision.Manual.Instance;
        // A null result, or any unrecognized outcome string, falls through to Reconcile.
        switch (r?.Outcome)
        {
            case "approved":
                return new PosChargeDecision.Approved(r);
            // Declined and cancelled are both final non-sales and are reported together as
            // Declined.
            case "declined" or "cancelled":
                return new PosChargeDecision.Declined(r.DeclineReason);
            default:
                // Unknown/undetermined outcome: never finalize, reconcile instead.
                return PosChargeDecision.Reconcile.Instance;
        }
    }

    /// <summary>Decides the restart-time reconcile of a PRIOR charge from its transaction status. Approved only with a found, approved
    /// status (carrying the transactionId and the tip); Declined for a found declined/cancelled status; else Unknown.</summary>
    public static PosReconcileDecision DecideReconcile(TerminalOutcome<TerminalTransactionStatus> rc)
    {
        TerminalTransactionStatus? r = rc.Result;
        // Both Ok and Found are required. A found status with any other outcome string also ends
        // as Unknown.
        if (rc.Ok && r?.Found == true)
        {
            if (r.Outcome == "approved") return new PosReconcileDecision.Approved(r.TransactionId, r.TipMinor, r.TipUnknown);
            if (r.Outcome is "declined" or "cancelled") return PosReconcileDecision.Declined.Instance;
        }
        return PosReconcileDecision.Unknown.Instance;
    }
}
