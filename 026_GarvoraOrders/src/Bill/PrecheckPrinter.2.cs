using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill;

/// <summary>
/// Client-driven unsolicited print (precheck). Try the LAN agent on the
/// configured station first, then relay the SAME direct relay.send the
/// relay-precheck wire chip uses. Single-flight is deduped SERVER-SIDE
/// (src/relay.ts cache: one paper even over LAN+relay) — never re-send the same
/// opId on a LAN error except an explicit user Retry. Difference from the chip:
/// an UNVERIFIED (fire-and-forget) relay ack can't be settled by opId, so it is
/// not claimed printed; only client-side outcomes the pos-agent reports
/// (offline/failed) are trusted. NEVER throws.
/// </summary>
public sealed class PrecheckPrinter
{
    /// <summary>The client-driven precheck wire intent (mirrors the chip).</summary>
    public const string Intent = "precheck";
    /// <summary>Paired operator agent role → its registered printer.</summary>
    public const string Role = "receipt_printer";

    private readonly Func<JsonObject, CancellationToken, Task<LanPrintOutcome>> _lanPrint;
    private readonly Pay.IHardwareCommands? _relay;
    private readonly Func<bool> _relayConnected;
    private readonly TimeSpan _relayTimeout;

    /// <param name="lanPrint">LAN seam: POST pair.js <c>/print</c> { intent, role,
    /// opId, document } with the operator bearer.</param>
    /// <param name="relay">Relay demux (null when the cloud transport is not configured).</param>
    /// <param name="relayConnected">Live "the session cookie is HELD" predicate (NEVER the
    /// desired-connect toggle — it does not prove the socket is up).</param>
    /// <param name="relayTimeout">Relay ack wait (default 20s, like the chip).</param>
    public PrecheckPrinter(
        Func<JsonObject, CancellationToken, Task<LanPrintOutcome>> lanPrint,
        Pay.IHardwareCommands? relay,
        Func<bool> relayConnected,
        TimeSpan? relayTimeout = null)
    {
        _lanPrint = lanPrint;
        _relay = relay;
        _relayConnected = relayConnected;
        // A null timeout falls back to 20 seconds.
        _relayTimeout = relayTimeout ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Generate an opId like the chip: <c>pre_&lt;ms&gt;</c>. The caller keeps ONE
    /// per precheck attempt and reuses it across LAN+relay and on INVALID_JSON/TIMEOUT.
    /// </summary>
    public static string NewOpId(long? nowMs = null) =>
        $"pre_{nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

    /// <summary>
    /// The pos-agent wire payload (mirrors pos.js buildReceivePayload): document
    /// straight through; protocol keys (intent/role/opId) appended AFTER document.
    /// </summary>
    public static JsonObject Payload(PrintDocument document, string opId, string? intent = Intent)
    {
        var payload = new JsonObject
        {
            ["document"] = (JsonNode?)document.ToJson(),
            ["opId"] = opId,
            ["role"] = Role,
        };
        // intent is OUTSIDE document (picosJsonPrint-only) — it picks the LAN
        // endpoint and must survive. Absent intent → plain /print.
        if (intent is not null)
        {
            payload["intent"] = intent;
        }

        return payload;
    }

    /// <summary>
    /// Print one precheck document. LAN first; any LAN TRANSPORT failure → the
    /// client-driven relay.send (same opId as the LAN attempt). Never throws.
    /// </summary>
    public async Task<PrecheckOutcome> PrintAsync(
        string locationId,
        PrintDocument document,
        string opId,
        PrecheckText s,
        CancellationToken ct = default,
        string? intent = Intent)
    {
        LanPrintOutcome? lan;
        try
        {
            // The same opId is reused on the relay path below, so a LAN attempt that printed
            // before failing is not printed twice.
            lan = await _lanPrint(Payload(document, opId, intent), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            lan = new LanPrintOutcome.Unreachable(e.Message);
        }

        // A definitive LAN settle (Ok or Error): the printer runs it ONCE per
        // opId (src/relay.ts single-flight cache) — falling through to the relay
        // here would re-print LAN's actual success.
        if (lan is not null and not LanPrintOutcome.Unreachable)
        {
            return PrecheckOutcomes.FromLan(lan, s);
        }

        // LAN unreachable (or not paired): relay path, same opId. To verify, the
        // relay session COOKIE must be HELD (the tab's desired-connect toggle does
        // not prove the socket is up). No connected-and-verified transport → it is
        // NOT printed (no phantom paper).
        if (_relay is null || !_relayConnected())
        {
            // The true flag goes with the offline reason. Its meaning is decided by the Failed
            // outcome.
            return new PrecheckOutcome.Failed(s.ReasonOffline, true);
        }

        try
        {
            // The same payload and opId as the LAN attempt are sent with the "print" command. The
            // wait is capped by the relay timeout (20s unless overridden).
            return PrecheckOutcomes.FromRelay(
                await _relay.SendAsync(locationId, "print", Payload(document, opId, intent), _relayTimeout, ct)
                    .ConfigureAwait(false),
                error: null,
                s);
        }
        catch (Pay.HardwareCommandException ex)
        {
            return PrecheckOutcomes.FromRelay(null, error: ex.Message, s);
        }
    }
}
