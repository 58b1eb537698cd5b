using System.Text.Json;
using Garvora.Orders.Pay;
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>
/// Sync-status attention for the POS header: "checking payment" and
/// "not sent" are separate lines, and each attention item carries the one
/// action the cashier can take on it.
/// </summary>
public sealed record SyncAttention(
    string? CheckingPayment,
    string? Failed,
    IReadOnlyList<SyncAttentionItem> Items,
    int OthersWaiting)
{
    public const string TestId = "pos-sync-attention";
    public const string DiscardConfirmTestId = "pos-sync-discard-confirm";

    /// <summary>Null when nothing is uncertain or failed; otherwise the summary
    /// lines plus the items that need an action.</summary>
    public static SyncAttention? From(SyncStatus status, IEnumerable<SyncQueueItem> items,
        PosText? text = null)
    {
        // Null rather than an empty record means the header hides the panel entirely; items are
        // ignored when both counts are zero, even if some are passed in.
        if (status.UncertainFinancial == 0 && status.Failed == 0) return null;
        var t = text ?? PosText.En;
        // Each summary line is present only when its count is above zero, so Lines can yield zero,
        // one or two lines.
        return new SyncAttention(
            status.UncertainFinancial > 0 ? PosText.Fill(
                Strings.CheckingPayment(t),
                ("n", status.UncertainFinancial)) : null,
            status.Failed > 0
                ? PosText.Fill(Strings.Failed(t), ("n", status.Failed))
                : null,
            items.Select(i => ItemOf(i, t)).OfType<SyncAttentionItem>().ToList(),
            status.OthersWaiting);
    }

    /// <summary>The summary lines that are present, checking payment first.</summary>
    public IReadOnlyList<string> Lines =>
        new[] { CheckingPayment, Failed }.OfType<string>().ToList();

    /// <summary>
    /// Failed gets Retry, Rejected and Revoked get Acknowledge, and JournalFailure gets Discard,
    /// the only destructive action, which is confirmed through DiscardConfirm.
    /// </summary>
    public static SyncAttentionItem? ItemOf(SyncQueueItem item, PosText? text = null)
    {
        var t = text ?? PosText.En;
        // The nullable tuple lets the default arm return null from the switch so that it still has
        // a type.
        var action = item.Kind switch
        {
            SyncQueueKind.Failed => (SyncAttentionAction.Retry, Strings.Retry(t), "pos-sync-retry"),
            SyncQueueKind.Rejected or SyncQueueKind.Revoked =>
                (SyncAttentionAction.Acknowledge, Strings.Acknowledge(t), "pos-sync-ack"),
            SyncQueueKind.JournalFailure => (SyncAttentionAction.Discard, Strings.Discard(t), "pos-sync-discard"),
            _ => ((SyncAttentionAction, string, string)?)null,
        };
        // A kind with no action maps to null here and is then dropped by From, so an item appears
        // only when the cashier can do something about it.
        if (action is not var (kind, label, tag)) return null;
        return new SyncAttentionItem(item,
            "⚠ " + item.Label + " · " + (item.Reason ?? item.Type),
            kind, label, "pos-sync-item-" + item.OperationId, tag);
    }

    /// <summary>The destructive-confirm text, naming the record.</summary>
    public static string DiscardConfirm(SyncQueueItem item, PosText? text = null) =>
        PosText.Fill(Strings.DiscardConfirm(text ?? PosText.En), ("order", item.Label));

    /// <summary>The destructive button's own label — the cashier reads what they
    /// confirmed, not a generic Yes.</summary>
    public static string DiscardConfirmButton(PosText? text = null) => Strings.Discard(text ?? PosText.En);

    /// <summary>The cheaper, default button takes its verb from the same place.</summary>
    public static string KeepButton(PosText? text = null) => Strings.Keep(text ?? PosText.En);

    /// <summary>
    /// Every string takes a key and an English fallback; the "{n}", "{order}" and "{ref}"
    /// placeholders must match the names passed to PosText.Fill.
    /// </summary>
    public static class Strings
    {
        public static string CheckingPayment(PosText t) =>
            t["SyncCheckingPayment", "Checking payment: {n} · do not charge again"];
        public static string Failed(PosText t) =>
            t["SyncFailed", "Not sent: {n} · tap to see why"];
        public static string Acknowledge(PosText t) => t["SyncAcknowledge", "Got it"];
        public static string Discard(PosText t) => t["SyncDiscard", "Remove"];
        public static string DiscardConfirm(PosText t) =>
            t["SyncDiscardConfirm",
                "Record {order} could not be read. It may be the only trace of this sale on the device. Remove it?"];
        public static string Keep(PosText t) => t["SyncKeep", "Keep"];
        public static string Retry(PosText t) => t["PosOnlineRetry", "Retry"];
        public static string PaymentUncertain(PosText t) =>
            t["SyncPaymentUncertain", "The previous payment for this order is still being checked — do not charge again"];
        public static string JournalWriteFailed(PosText t) =>
            t["SyncJournalWriteFailed", "Not saved on the device — try again"];
        public static string OfflineBadge(PosText t) => t["PosOfflineBadge", "Offline"];
        public static string OfflineQueued(PosText t) => t["PosOfflineQueued", "Offline · {n} in queue"];
        public static string OfflineOrderQueued(PosText t) => t["PosOfflineOrderQueued", "Saved offline #{ref}"];
        public static string FiscalPrinted(PosText t) => t["PosFiscalPrinted", "Fiscal receipt printed"];
        public static string FiscalFailed(PosText t) => t["PosFiscalFailed", "Fiscal receipt failed"];
        public static string FiscalViaLanSuffix(PosText t) => t["PosFiscalViaLanSuffix", " (LAN)"];
        public static string FiscalOfflineNoBridge(PosText t) =>
            t["PosFiscalOfflineNoBridge", "Offline: no local fiscal device — receipt not fiscalized"];
    }
}

/// <summary>The header's offline / pending-sync indicator — pure, so it's
/// testable and the view only draws it. Online with an empty queue shows nothing.</summary>
public sealed record PosOfflineIndicator(string Label, PosOfflineTone Tone,
    string TestId = PosOfflineIndicator.Tag)
{
    public const string Tag = "pos-offline-indicator";

    /// <summary>Online + empty queue → null; offline → badge; a queue → "n in queue".</summary>
    public static PosOfflineIndicator? From(bool online, int queueCount, PosText? text = null)
    {
        // A zero or negative count counts as an empty queue; when offline with nothing queued, the
        // plain badge is still shown.
        if (online && queueCount <= 0) return null;
        var t = text ?? PosText.En;
        // A queue takes priority over the badge even while online, so "2 in queue" shows while
        // pending items drain; the tone still follows the online flag.
        var label = queueCount > 0
            ? PosText.Fill(SyncAttention.Strings.OfflineQueued(t), ("n", queueCount))
            : SyncAttention.Strings.OfflineBadge(t);
        return new PosOfflineIndicator(label,
            online ? PosOfflineTone.Online : PosOfflineTone.Offline, Tag);
    }

    /// <summary>
    /// Only Waiting counts toward the badge number, not Failed or UncertainFinancial.
    /// </summary>
    public static PosOfflineIndicator? From(bool online, SyncStatus status, PosText? text = null) =>
        From(online, status.Waiting, text);
}
