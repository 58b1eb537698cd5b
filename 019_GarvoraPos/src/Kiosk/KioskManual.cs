using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Pos.Card;

namespace Garvora.Pos.Kiosk;

/// The operator's answer to one kiosk question. A direct wire string is a protocol mistake,
/// not an acceptable fallback: one typo must not allow a forged settlement.
public enum KioskEvidenceSource { Acquirer, TerminalSlip, TerminalHistory }

public static class KioskEvidenceSources
{
    /// <summary>
    /// The default arm maps Acquirer, and any undefined enum value, to "acquirer".
    /// </summary>
    public static string Wire(this KioskEvidenceSource s) => s switch
    {
        KioskEvidenceSource.TerminalSlip => "terminal_slip",
        KioskEvidenceSource.TerminalHistory => "terminal_history",
        _ => "acquirer",
    };
}

/// Structured operator-entered evidence: a source and a reference, never bare text.
public sealed record KioskManualEvidence(KioskEvidenceSource? Source = null, string Reference = "")
{
    /// <summary>
    /// Everything but letters and digits is dropped. "AB-12 3" becomes "AB123", five characters,
    /// enough for ValidForPaid.
    /// </summary>
    string Ref => new(Reference.Where(char.IsLetterOrDigit).ToArray());

    /// True when Paid/ChargedSettledElsewhere is substantiated: a source and a plausible
    /// reference (a stray letter cannot confirm a charge).
    public bool ValidForPaid() => Source is not null && Ref.Length >= 4;

    /// True when NotPaid/DismissApproved is substantiated: the source the operator checked
    /// (the terminal's history or the acquirer); a reference is not required.
    public bool ValidForNotPaid() => Source is not null;

    /// The receipt note: typed fields in a fixed order so the audit line is uniform. The
    /// reference is normalized (alphanumeric only, capped) before it is logged — a
    /// 500-character paste must not reach the receipt.
    public string Note(string? approvedBy = null)
    {
        var parts = new List<string>();
        if (Source is { } s) parts.Add("evidence=" + s.Wire());
        var r = Ref;
        // The reference is capped at 32 characters. With no source, reference or approver, the
        // note is empty.
        if (r.Length > 0) parts.Add("ref=" + (r.Length > 32 ? r[..32] : r));
        var a = approvedBy?.Trim();
        if (!string.IsNullOrEmpty(a)) parts.Add("approvedBy=" + a);
        return string.Join(" · ", parts);
    }
}

/// How an orphaned or uncertain charge must be presented after a restart — the journal
/// phase, projected for the UI. Approved-but-unrecorded is its own phase: it can only be
/// dismissed (money taken, local record lost), never "cancelled".
public enum KioskChargePhase { Manual, InFlight, Unknown, ApprovedUnrecorded }

public static class KioskChargePhases
{
    /// <summary>
    /// Any other charge state has no phase, and the row is then not treated as charge-pending on
    /// its account.
    /// </summary>
    public static KioskChargePhase? Of(CardChargeState state) => state switch
    {
        CardChargeState.Charging or CardChargeState.Reconciling => KioskChargePhase.InFlight,
        CardChargeState.Unknown => KioskChargePhase.Unknown,
        CardChargeState.Manual => KioskChargePhase.Manual,
        CardChargeState.Recovery r => r.Stage == RecoveryStage.Checking ? KioskChargePhase.InFlight
            : r.Stage == RecoveryStage.Unknown ? KioskChargePhase.Unknown
            : KioskChargePhase.ApprovedUnrecorded,
        _ => null,
    };
}

/// What the manual window offers this order — server fact filters the options, and
/// evidence, not a checkbox, gates each settlement action. Two option sets are equal when
/// they hold the same actions and flags.
public sealed record KioskManualOptions(
    IReadOnlySet<KioskManualAction> Actions,
    bool NeedsApproval,
    bool BlockedByServer)
{
    /// <summary>
    /// Compares set contents. The generated record equality would compare the set references.
    /// </summary>
    public bool Equals(KioskManualOptions? other) =>
        other is not null && NeedsApproval == other.NeedsApproval
        && BlockedByServer == other.BlockedByServer && Actions.SetEquals(other.Actions);

    /// <summary>
    /// Hashes only the set's count, so option sets with equal contents always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(NeedsApproval, BlockedByServer, Actions.Count);
}

public static class KioskPaymentResolution
{
    /// The offered actions for one order. A pending charge — in flight or unknown — is
    /// resolved by reconciling it (unknown only) or by a human statement backed by
    /// evidence; those statements are withheld while the order cannot be read. An
    /// approved-but-unrecorded charge is settled when the order is paid, else dismissed.
    /// Anything beyond reconcile/settle needs approval without rights.
    public static KioskManualOptions Options(KioskChargePhase? phase, KioskServerOrder server, bool hasRights)
    {
        var blocked = server == KioskServerOrder.Unreadable;
        var actions = new HashSet<KioskManualAction>();
        if (phase is { } p)
        {
            if (p is KioskChargePhase.InFlight or KioskChargePhase.Unknown)
            {
                // Reconcile stays available even when the order cannot be read.
                if (p == KioskChargePhase.Unknown) actions.Add(KioskManualAction.Reconcile);
                if (!blocked)
                {
                    // When the backend already shows the order paid, the statement is "settled
                    // elsewhere" instead of "paid".
                    actions.Add(server == KioskServerOrder.Paid
                        ? KioskManualAction.ChargedSettledElsewhere
                        : KioskManualAction.Paid);
                    actions.Add(KioskManualAction.NotPaid);
                }
            }
            else if (p == KioskChargePhase.ApprovedUnrecorded)
            {
                // An unreadable order gets no action for an approved-but-unrecorded charge.
                if (server == KioskServerOrder.Paid) actions.Add(KioskManualAction.SettleApproved);
                else if (server is KioskServerOrder.OpenUnpaid or KioskServerOrder.Cancelled)
                    actions.Add(KioskManualAction.DismissApproved);
            }
        }
        // Reconcile and SettleApproved never require approval. With no actions offered, no
        // approval is needed.
        var needsApproval = actions.Any(a => a is not (KioskManualAction.Reconcile or KioskManualAction.SettleApproved));
        // An unreadable order is reported as blocked only when a phase other than InFlight exists.
        return new KioskManualOptions(actions, needsApproval && !hasRights,
            blocked && phase is not (null or KioskChargePhase.InFlight));
    }

    /// Evidence gate per settlement action: paid/settled needs a source and a plausible
    /// reference; not-paid and dismiss need not-paid evidence; all else passes.
    public static bool EvidenceOk(KioskManualAction action, KioskManualEvidence e) => action switch
    {
        KioskManualAction.Paid or KioskManualAction.ChargedSettledElsewhere => e.ValidForPaid(),
        KioskManualAction.NotPaid => e.ValidForNotPaid(),
        KioskManualAction.DismissApproved => e.ValidForNotPaid(),
        _ => true,
    };
}

/// Row-level kiosk gating for one order: a pending or uncertain charge keeps the row
/// blocked, and an order the backend reports as unreadable, paid or cancelled is gated.
public static class KioskOrderRules
{
    /// The gate for one order row: a charge phase or a pending journal entry for this
    /// order wins; otherwise the backend state decides.
    public static KioskOrderGate Gate(string orderId, PosChargeJournalEntry? pending,
                                      KioskChargePhase? phase, KioskServerOrder server) =>
        phase is not null || (pending is not null && string.Equals(pending.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            ? KioskOrderGate.ChargePending
            : server switch
            {
                KioskServerOrder.Unreadable => KioskOrderGate.ServerUnreadable,
                KioskServerOrder.Paid => KioskOrderGate.AlreadyPaid,
                KioskServerOrder.Cancelled => KioskOrderGate.AlreadyCancelled,
                _ => KioskOrderGate.Allowed,
            };

    /// Offer the background auto-cancel only when counter payment is off, the charge never
    /// started or was declined, and no charge phase is pending.
    public static bool AutoCancel(bool counterAllowed, bool chargeNeverStartedOrDeclined, KioskChargePhase? phase) =>
        !counterAllowed && chargeNeverStartedOrDeclined && phase is null;
}

/// Which devices a kiosk preview goes to: all of them, or the listed device ids.
public sealed record KioskPreviewTarget(bool All, IReadOnlyList<string> DeviceIds)
{
    /// <summary>
    /// Device lists must match in order as well as content.
    /// </summary>
    public bool Equals(KioskPreviewTarget? other) =>
        other is not null && All == other.All && DeviceIds.SequenceEqual(other.DeviceIds);

    /// <summary>
    /// Only the list's count is hashed, which keeps equal targets hashing alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(All, DeviceIds.Count);
}
