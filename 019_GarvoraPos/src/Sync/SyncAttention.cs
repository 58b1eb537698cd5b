using System.Collections.Generic;
using System.Linq;
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>
/// What the device tells the cashier about sales that did not travel. Only
/// situations that need a decision rise to the surface — an order that is
/// merely waiting on the way up is tallied, never announced: the pile is the
/// normal state and the banner must not cry wolf. Pure and Avalonia-free, the
/// <see cref="Garvora.Pos.Kitchen.KitchenBoard"/> pattern: a caller can ask
/// "would it speak" and "for which order" without building a window.
/// </summary>
public sealed record SyncAttention(
    string? CheckingPayment,
    string? Failed,
    IReadOnlyList<SyncAttentionItem> Items,
    int OthersWaiting)
{
    /// <summary>
    /// Each entry pairs a lookup key with its English wording. Words in braces are filled later by
    /// PosText.Fill under that exact name, so a translation has to keep them.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// {n} is filled from status.UncertainFinancial in From.
        /// </summary>
        public static string CheckingPayment(PosText t) => t["SyncCheckingPayment", "Checking payment: {n} · do not charge again"];
        /// <summary>
        /// {n} is filled from status.Failed in From.
        /// </summary>
        public static string Failed(PosText t) => t["SyncFailed", "Not sent: {n} · tap to see why"];
        public static string Acknowledge(PosText t) => t["SyncAcknowledge", "Got it"];
        public static string Discard(PosText t) => t["SyncDiscard", "Remove"];
        /// <summary>
        /// {order} is filled with the item's Label by DiscardConfirm below.
        /// </summary>
        public static string DiscardConfirm(PosText t) => t["SyncDiscardConfirm",
            "Record {order} could not be read. It may be the only trace of this sale on the device. Remove it?"];
        public static string Keep(PosText t) => t["SyncKeep", "Keep"];
        /// <summary>
        /// Retry reads the PosOnlineRetry key rather than a Sync one, so its wording follows that
        /// entry.
        /// </summary>
        public static string Retry(PosText t) => t["PosOnlineRetry", "Retry"];

        /// <summary>The fail-closed refusal of a sale that would charge again
        /// over a payment still being checked. Named so the toast sentence and
        /// the banner hint travel together.</summary>
        public static string PaymentUncertain(PosText t) => t["SyncPaymentUncertain",
            "The previous payment for this order is still being checked — do not charge again"];

        /// <summary>The journal is the order's only home while offline; when
        /// that write fails there is no other copy, and the cashier decides with
        /// that knowledge instead of hearing "offline" and trusting a ticket
        /// that holds it.</summary>
        public static string JournalWriteFailed(PosText t) => t["SyncJournalWriteFailed", "Not saved on the device — try again"];

        /// <summary>The offline posture's bare word: not-reaching is one event,
        /// so this is the same whatever the configured channel — never a wifi
        /// label where the configuration names LAN or radio.</summary>
        public static string OfflineBadge(PosText t) => t["PosOfflineBadge", "Offline"];
        /// <summary>The offline posture with the count of orders due.</summary>
        public static string OfflineQueued(PosText t) => t["PosOfflineQueued", "Offline · {n} in queue"];

        /// <summary>The flash text when the kitchen did not hear a sale: it is
        /// saved and will be heard, and the fiscal receipt was printed at once.
        /// {ref} is the journal's — already the receipt number on the paper.</summary>
        public static string OfflineOrderQueued(PosText t) => t["PosOfflineOrderQueued", "Saved offline #{ref}"];
        /// <summary>
        /// Used only on a successful fiscal result. A receipt number and the LAN suffix are
        /// appended after it.
        /// </summary>
        public static string FiscalPrinted(PosText t) => t["PosFiscalPrinted", "Fiscal receipt printed"];
        public static string FiscalFailed(PosText t) => t["PosFiscalFailed", "Fiscal receipt failed"];
        /// <summary>Joined to either fiscal claim when the LAN bridge carried
        /// it — the clerk and the mini-console keep ending in one printer.</summary>
        public static string FiscalViaLanSuffix(PosText t) => t["PosFiscalViaLanSuffix", " (LAN)"];
        /// <summary>
        /// Stands alone as the whole tail when the fiscal step was skipped.
        /// </summary>
        public static string FiscalOfflineNoBridge(PosText t) => t["PosFiscalOfflineNoBridge", "Offline: no local fiscal device — receipt not fiscalized"];
    }

    /// <summary>The stable automation address of the banner.</summary>
    public const string TestId = "pos-sync-attention";
    /// <summary>Surfaced over the banner while a discard waits on an answer.</summary>
    public const string DiscardConfirmTestId = "pos-sync-discard-confirm";

    /// <summary>What the banner shows for a set of marks: just the two
    /// figures — both scoped customer-facing, so either may lead a Caption.
    /// The detail of each mark lives in the sheet the banner opens, not in
    /// the strip, which must stay one line. Null when no surface is due.</summary>
    public static SyncAttention? From(SyncStatus status, IEnumerable<SyncQueueItem> items, PosText? text = null)
    {
        // Orders merely waiting never raise the banner on their own. With both counts zero,
        // OthersWaiting is discarded along with everything else.
        if (status.UncertainFinancial == 0 && status.Failed == 0) return null;
        var t = text ?? PosText.En;
        // Each figure is null when its count is zero, so Lines omits it. For example,
        // UncertainFinancial 2 and Failed 0 give one line, "Checking payment: 2 · do not charge
        // again". Items whose kind has no offer are dropped from the list but still counted in the
        // figures.
        return new SyncAttention(
            status.UncertainFinancial > 0
                ? PosText.Fill(Strings.CheckingPayment(t), ("n", status.UncertainFinancial))
                : null,
            status.Failed > 0
                ? PosText.Fill(Strings.Failed(t), ("n", status.Failed))
                : null,
            items.Select(i => ItemOf(i, t)).OfType<SyncAttentionItem>().ToList(),
            status.OthersWaiting);
    }

    /// <summary>The customer-facing summary a surface may give shape to: only
    /// the two figures, both scoped. No diagnostic detail — nodeId,
    /// hlc, storeMac, itemUnreadable and the ledger's own words belong in the
    /// dialog body the detail sheet holds, where reading them takes intent.
    /// The same rule the fiscal claims and cash prompts follow: nothing shaped
    /// falls back to human text.</summary>
    public IReadOnlyList<string> Lines => new[] { CheckingPayment, Failed }.OfType<string>().ToList();

    /// <summary>What this mark offers: a label, a reason line, and which one
    /// action it takes. A mark the offer does not know stays on the banner's
    /// count and gets no row — no reading may end in no action.</summary>
    public static SyncAttentionItem? ItemOf(SyncQueueItem item, PosText? text = null)
    {
        // Without a text source, the English wording is used.
        var t = text ?? PosText.En;
        // Each known kind maps to exactly one action, its button label and its automation tag. Any
        // other kind yields a null offer.
        var offer = item.Kind switch
        {
            SyncQueueKind.Rejected or SyncQueueKind.Conflict => (SyncAttentionAction.Acknowledge, Strings.Acknowledge(t), "pos-sync-ack"),
            SyncQueueKind.Quarantined => (SyncAttentionAction.Discard, Strings.Discard(t), "pos-sync-discard"),
            _ => ((SyncAttentionAction, string, string)?)null,
        };
        // The nullable tuple only deconstructs when an offer exists, so an unknown kind returns
        // null and gets no row.
        if (offer is not (var action, var label, var okTag)) return null;
        // The reason falls back to the item's Type. For example, Label "A12" with a null Reason
        // and Type "order" reads "⚠ A12 · order". The row's automation id is built from
        // OperationId.
        return new SyncAttentionItem(item,
            $"⚠ {item.Label} · {item.Reason ?? item.Type}",
            action, label, "pos-sync-item-" + item.OperationId, okTag);
    }

    /// <summary>The asked-once two-step, in the device tongue — named once so
    /// the surface that shows it and the tests that read it are one.</summary>
    public static string DiscardConfirm(SyncQueueItem item, PosText? text = null)
        => PosText.Fill(Strings.DiscardConfirm(text ?? PosText.En), ("order", item.Label));
    /// <summary>
    /// The confirm button reuses the row's Remove wording, so the two read the same.
    /// </summary>
    public static string DiscardConfirmButton(PosText? text = null) => Strings.Discard(text ?? PosText.En);
    public static string KeepButton(PosText? text = null) => Strings.Keep(text ?? PosText.En);
}
