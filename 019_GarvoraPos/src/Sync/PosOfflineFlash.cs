using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Sync;

/// <summary>
/// The flash shown when an order is completed offline, with the fiscal outcome
/// appended: printed (with the receipt number when known, via LAN), skipped →
/// "no local fiscal device", or failed with its error.
/// </summary>
public static class PosOfflineFlash
{
    public const string TestId = "pos-offline-flash";
    public const long DurationMs = 5000;

    /// <summary>
    /// A null offlineRef is shown as "—", so the flash always names a reference slot.
    /// </summary>
    public static string Text(FiscalOutcome fiscal, string? offlineRef, PosText? text = null)
    {
        var t = text ?? PosText.En;
        var line = PosText.Fill(SyncAttention.Strings.OfflineOrderQueued(t), ("ref", offlineRef ?? "—"));
        // The arms are checked in order: Ok wins over Skipped. The receipt number is added only
        // when Result is a JSON object with a scalar fiscalReceiptNo. A string prints raw and a
        // number prints its JSON text, so 42 gives " #42" and "A-7" gives " #A-7" without quotes.
        var fiscalLine = fiscal switch
        {
            { Ok: true } => SyncAttention.Strings.FiscalPrinted(t) +
                ((fiscal.Result as JsonObject)?["fiscalReceiptNo"] is JsonValue n
                    ? " #" + (n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString())
                    : "")
                + SyncAttention.Strings.FiscalViaLanSuffix(t),
            { Skipped: true } => SyncAttention.Strings.FiscalOfflineNoBridge(t),
            var f => SyncAttention.Strings.FiscalFailed(t) + (f.Error == null ? "" : ": " + f.Error),
        };
        return line + " · " + fiscalLine;
    }

    /// <summary>The degraded-but-working flash when there is no network.</summary>
    public static string NoNetwork(PosText? text = null) => SyncAttention.Strings.OfflineBadge(text ?? PosText.En);
}
