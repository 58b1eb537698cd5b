using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Orders.Kiosk;
using Garvora.Orders.Pay;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Kiosk;

/// <summary>
/// Sends ONE kiosk paper job through the whole chain. The local print service
/// (<c>POST /print</c>) is tried first, then the <b>authenticated relay</b>
/// (局域网 → 认证中转). The LAN leg is the local route. The relay leg is added
/// to the chain and does NOT replace it.
///
/// The two-leg dance is deliberately centralised here, next to the classifiers,
/// so every caller gets the same decisions:
/// <list type="bullet">
///   <item>a <b>definitive</b> LAN outcome is returned as-is. The relay is not
///   tried on top of a real answer.</item>
///   <item>only an <b>unreachable</b> LAN, or a LAN call that throws, falls to the
///   relay, and only when one is connected.</item>
///   <item>with NO route at all the relay classifier decides the diagnosable
///   outcome. No throw reaches the host's event loop.</item>
/// </list>
///
/// The relay leg sends the request's document and op id. A job bound to a device
/// carries its <c>deviceId</c>. Any other job carries the receipt-printer
/// <c>role</c>. The LAN call is injected, so every branch can be driven with no
/// socket.
/// </summary>
public sealed class KioskPaperSender
{
    private readonly Func<JsonObject, CancellationToken, Task<LanPrintOutcome>> _lanPrint;
    private readonly IHardwareCommands _relay;
    private readonly Func<bool> _relayConnected;
    private readonly TimeSpan _relayTimeout;

    public KioskPaperSender(
        Func<JsonObject, CancellationToken, Task<LanPrintOutcome>> lanPrint,
        IHardwareCommands? relay,
        Func<bool> relayConnected,
        TimeSpan? relayTimeout = null)
    {
        _lanPrint = lanPrint;
        // A null relay is still stored despite the suppression. SendAsync checks it for null
        // before any relay call.
        _relay = relay!;
        _relayConnected = relayConnected;
        // When no timeout is given, each relay send waits at most 20 seconds.
        _relayTimeout = relayTimeout ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>Sends one job LAN-first, relay-on-unreachable, and classifies the
    /// result. Only cancellation propagates. An unreachable LAN or a relay
    /// failure is classified, not thrown.</summary>
    public async Task<KioskPrintResult> SendAsync(
        string locationId, KioskPrintJob job, string? at = null, CancellationToken ct = default)
    {
        if (PosWriteGate.Current.Refuses(PosWritePoint.Print, "SendAsync"))
        {
            // Printing is a mediated write: refuse BEFORE the LAN/relay leg
            // so a stopped session never reaches the hardware. A
            // diagnosable trace, never a silent print.
            return new KioskPrintResult(
                job.Kind, KioskOutputOutcome.Error, job.DeviceId, at, false,
                "design_mode", job.OpId);
        }

        LanPrintOutcome lan;
        try
        {
            // The exception filter below lets OperationCanceledException escape, so cancelling ct
            // during the LAN leg aborts the send without trying the relay.
            lan = await _lanPrint(job.Request.ToJson(), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A LAN call that THROWS is treated like an unreachable one. The
            // relay leg still gets its chance, and no throw reaches the host.
            lan = new LanPrintOutcome.Unreachable(ex.Message);
        }

        // A null outcome from the injected LAN call is not treated as definitive. It falls through
        // to the relay exactly like Unreachable.
        if (lan is not null && lan is not LanPrintOutcome.Unreachable)
            return KioskPrintOutcomes.FromLan(job.Kind, lan, job.OpId,
                job.DeviceId, job.ExplicitDevice, at, job.Reprint);

        // LAN came back UNREACHABLE (or threw): fall through to the relay, and
        // classify against the relay's readiness. A null relay or a
        // disconnected line is passed on as not connected.
        var connected = _relay is not null && _relayConnected();
        // Stays null whenever the relay is not connected, so FromRelay receives no reply together
        // with connected = false.
        KioskRelayReply? relay = null;
        if (connected)
        {
            try
            {
                var reply = await _relay!
                    .SendAsync(locationId, "print", RelayPayload(job), _relayTimeout, ct)
                    .ConfigureAwait(false);
                relay = KioskRelayReply.Success(reply);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A relay throw other than cancellation becomes a failure reply, and the
                // classifier decides the result.
                relay = KioskRelayReply.Failure(ex);
            }
        }

        return KioskPrintOutcomes.FromRelay(job.Kind, relay, job.OpId,
            job.DeviceId, job.ExplicitDevice, at, job.Reprint, connected);
    }

    /// <summary>The relay leg's carrier payload: <c>document</c> and <c>opId</c>,
    /// plus <c>deviceId</c> for a device-bound job or the receipt-printer
    /// <c>role</c> otherwise.</summary>
    public static JsonObject RelayPayload(KioskPrintJob job)
    {
        var payload = new JsonObject
        {
            ["document"] = job.Request.Document?.ToJson()
                           ?? new PrintDocument(null, Array.Empty<PrintLine>(), false, false).ToJson(),
            ["opId"] = job.OpId,
        };
        // Exactly one routing key is written: deviceId when the request has one, otherwise the
        // receipt-printer role, never both.
        if (job.Request.DeviceId is { } deviceId)
            payload["deviceId"] = deviceId;
        else
            payload["role"] = "receipt_printer";
        return payload;
    }
}
