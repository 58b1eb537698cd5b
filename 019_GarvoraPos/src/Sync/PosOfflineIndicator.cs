using Garvora.Orders.Pay;
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>
/// The persistent, scoped mark of the operating posture — the complement of
/// <see cref="SyncAttention"/>, the orders' mark of its relay. That one only
/// appears when someone must decide (checking a payment, a refusal that needs
/// the cashier); this one tells the operator that the venue runs locally since
/// the cloud stopped answering and that the queue delivers itself on return —
/// so a flow toward payment raises no alarm that builds the habit of pressing
/// on, and a cashier at a counter without Wi-Fi learns that the PIN login is
/// not broken. Pure and Avalonia-free: a caller asks "should it show" and
/// "what does it say" without building a window.
/// </summary>
public sealed record PosOfflineIndicator(string Label, PosOfflineTone Tone, string TestId = PosOfflineIndicator.Tag)
{
    /// <summary>
    /// Null only when online with an empty queue. A negative count is treated as empty. The tone is
    /// Offline while offline and Draining while online with orders still queued. For example,
    /// (false, 0) gives "Offline" with the Offline tone.
    /// </summary>
    public static PosOfflineIndicator? From(bool online, int queueCount, PosText? text = null)
    {
        if (online && queueCount <= 0) return null;
        var t = text ?? PosText.En;
        return new PosOfflineIndicator(
            queueCount > 0
                ? PosText.Fill(SyncAttention.Strings.OfflineQueued(t), ("n", queueCount))
                : SyncAttention.Strings.OfflineBadge(t),
            online ? PosOfflineTone.Draining : PosOfflineTone.Offline);
    }

    /// <summary>
    /// The queue count is status.Waiting.
    /// </summary>
    public static PosOfflineIndicator? From(bool online, SyncStatus status, PosText? text = null)
        => From(online, status.Waiting, text);

    /// <summary>Named once; a caller must not repeat the raw string.</summary>
    public const string Tag = "pos-offline-indicator";
}

/// <summary>
/// The acknowledgment of a sale made while the venue ran offline: one customer-
/// facing flash (long enough to read, short enough not to linger) and one
/// fiscal-clean line composed once, so the strip and the tests match.
/// </summary>
public static class PosOfflineFlash
{
    public const string TestId = "pos-offline-flash";
    /// <summary>
    /// 5000 ms, i.e. five seconds on screen.
    /// </summary>
    public const long DurationMs = 5000;

    public static string Text(FiscalOutcome fiscal, string? offlineRef, PosText? text = null)
    {
        var t = text ?? PosText.En;
        // A missing offline reference prints as "—" rather than leaving the {ref} placeholder
        // empty.
        var head = PosText.Fill(SyncAttention.Strings.OfflineOrderQueued(t), ("ref", offlineRef ?? "—"));
        string tail;
        if (fiscal.Ok)
        {
            // Only the fiscal's own name for its receipt — never an id the payment
            // echo would offer: the error echo names the operation's authority
            // first and a carried fiscal receipt is only the hint behind it.
            var no = (fiscal.Result as System.Text.Json.Nodes.JsonObject)?["fiscalReceiptNo"] is System.Text.Json.Nodes.JsonValue b
                ? (b.GetValueKind() == System.Text.Json.JsonValueKind.String
                    ? b.GetValue<string>()
                    : b.ToJsonString())
                : null;
            // A string receipt number is used as is, and any other scalar by its JSON text (42 →
            // "42"). When the number is absent or not a scalar, no number is added. For example,
            // ref "17" and receipt 42 give "Saved offline #17 · Fiscal receipt printed #42 (LAN)".
            tail = SyncAttention.Strings.FiscalPrinted(t) + (no is null ? "" : " #" + no) + SyncAttention.Strings.FiscalViaLanSuffix(t);
        }
        else if (fiscal.Skipped)
            tail = SyncAttention.Strings.FiscalOfflineNoBridge(t);
        else
            tail = SyncAttention.Strings.FiscalFailed(t) + (fiscal.Error is null ? "" : ": " + fiscal.Error);
        // The head is always present. The tail carries exactly one of the three fiscal outcomes.
        return head + " · " + tail;
    }

    /// <summary>The bare posture word — not-reaching is one event, so this is
    /// the same whatever the configured channel: never a wifi label where the
    /// configuration names LAN or radio.</summary>
    public static string NoNetwork(PosText? text = null) => SyncAttention.Strings.OfflineBadge(text ?? PosText.En);
}
