using System;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;

namespace Garvora.Orders.Bill;

/// Runs one precheck. Local and relay printers share the calculation while
/// transports stay separate: LAN is direct, relay goes via the account.
public sealed class PrecheckPrinter(
    Func<JsonObject, CancellationToken, Task<LanPrintOutcome>> lanPrint,
    /// Null reaches the same refusal as a disconnected relay.
    IHardwareCommands? relay,
    Func<bool> relayConnected,
    TimeSpan? relayTimeout = null,
    /// Live selector source; avoids the outbox's update+print-between-syncs TOCTOU.
    Func<CancellationToken, Task<JsonNode?>>? lanDevices = null)
{
    /// Precheck intent for shared print idempotency.
    public const string Intent = "precheck";
    /// Receipt-printer role. Bridge default role spelling.
    public const string Role = "receipt_printer";
    /// <summary>
    /// The default timeout is 20 seconds per relay command.
    /// </summary>
    readonly TimeSpan _relayTimeout = relayTimeout ?? TimeSpan.FromSeconds(20);

    public async Task<PrecheckOutcome> PrintFiscalAsync(
        string locationId, PrintDocument document, string opId, string kind,
        bool allowed, FiscalPrintTarget target, PrecheckText s, FiscalPrintTexts t,
        CancellationToken ct = default)
    {
        // Refused before any I/O; the result is retry-safe.
        if (!allowed) return new PrecheckOutcome.Failed(t.ReasonNotAllowed, true);
        var body = FiscalPrint.Payload(document, opId, kind, target.DeviceId);
        // Sampled once before the LAN attempt; the later relay decisions in this method use this
        // snapshot.
        var relayOk = relay != null && relayConnected();
        // One live LAN `supports` view: false terminates typed, null is inconclusive,
        // and an old/silent selector on a verified fiscal bridge leaves correlated relay delivery.
        if (lanDevices is not null)
        {
            // Cancellation propagates. Any other failure, or a null reply, counts as no LAN answer
            // and goes to the relay check.
            bool answered = true;
            JsonNode? reply;
            try { reply = await lanDevices(ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { reply = null; answered = false; }
            if (answered && reply is not null)
            {
                var r = FiscalPrint.Readiness(reply, target.DeviceId).Result;
                if (FiscalPrint.ReadinessFailure(r, t) is { } typed)
                {
                    // A no-selector LAN inventory may be old or silent, while the bridge
                    // has already verified fiscal-print-docs. Do not turn that inconclusive
                    // proof into no KKT. Positively bad results and targeted proof stop LAN.
                    if (!(r == FiscalReadiness.NoKkt && target.BridgeId is not null && relayOk)) return typed;
                    // Otherwise skip straight to the relay.
                }
                else
                {
                    LanPrintOutcome outcome;
                    try { outcome = await lanPrint(body, ct).ConfigureAwait(false); }
                    catch (Exception e) when (e is not OperationCanceledException) { outcome = new LanPrintOutcome.Unreachable(e.Message); }
                    // Outcome maps Unreachable and unlisted results to null, so those continue to
                    // the relay. A failure without a known token ends here and is not retry-safe.
                    if (outcome is not null && FiscalPrint.Outcome(outcome, s, t) is { } lanFinal) return lanFinal;
                }
            }
        }
        // Without a LAN device source this reads as offline; with one, as no bridge.
        if (!relayOk) return new PrecheckOutcome.Failed(lanDevices is null ? s.ReasonOffline : s.ReasonNoBridge, true);
        try
        {
            // A null bridge goes through the account-level command; otherwise the command is
            // addressed to that bridge.
            string? bridge = target.BridgeId;
            async Task<JsonNode?> Cmd(string command, JsonObject payload) =>
                bridge is null
                    ? await relay!.SendAsync(locationId, command, payload, _relayTimeout, ct).ConfigureAwait(false)
                    : await relay!.SendToBridgeAsync(locationId, bridge, command, payload, _relayTimeout, ct).ConfigureAwait(false);
            // Readiness is checked again over the relay before printing, with the same device id.
            var live = FiscalPrint.Readiness(await Cmd("devices.list", new JsonObject()).ConfigureAwait(false), target.DeviceId).Result;
            if (FiscalPrint.ReadinessFailure(live, t) is { } rf) return rf;
            return FiscalPrint.Outcome(await Cmd("print", body).ConfigureAwait(false), null, s, t);
        }
        catch (HardwareCommandException e) { return FiscalPrint.Outcome(null, e.Message, s, t); }
    }
    /// Retry identity; never derives 80mm/58mm/fiscal route.
    public static string NewOpId(long? nowMs = null) => $"pre_{nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
    /// Production without a route address uses receipt printer; missing fiscal stops.
    /// A selective legacy bridge may reject an operator target; unsure is retry-safe, not fiscal proof.
    public static JsonObject Payload(
        PrintDocument document, string opId, string? intent = "precheck",
        PrinterTarget? target = null, string? role = null)
    {
        // A null or empty role becomes the receipt-printer role.
        var o = new JsonObject
        {
            ["document"] = document.ToJson(),
            ["opId"] = opId,
            // Device identity outranks a mistyped role.
            ["role"] = string.IsNullOrEmpty(role) ? Role : role,
        };
        // deviceId is sent only when non-empty. A null intent omits the field.
        if (target?.DeviceId is { Length: > 0 }) o["deviceId"] = target.DeviceId;
        // Intent identifies work; it is not route choice.
        if (intent is not null) o["intent"] = intent;
        return o;
    }
    /// Other bridge only. nullable because the same-home local destination has no id.
    public static string? RelayBridgeOf(PrinterTarget? target) => string.IsNullOrEmpty(target?.BridgeId) ? null : target.BridgeId;
    /// Null lanPrint ends at relay.
    public async Task<PrecheckOutcome> PrintAsync(
        string locationId, PrintDocument document, string opId, PrecheckText s,
        CancellationToken ct = default, string? intent = "precheck", PrecheckRoute? route = null, string? role = null)
    {
        var target = route?.Target;
        // The same payload goes to LAN and relay, so both carry one opId.
        var payload = Payload(document, opId, intent, target, role);
        // Other-bridge never reaches loopback; all other targets keep the direct attempt.
        if (route is not { OtherBridge: true })
        {
            LanPrintOutcome outcome;
            // A thrown LAN failure becomes Unreachable, the only direct result that may continue
            // to the relay.
            try { outcome = await lanPrint(payload, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { outcome = new LanPrintOutcome.Unreachable(e.Message); }
            // Unreachable transport is the only eligible-for-relay direct result.
            // Rejections and proven receipts count before optional global offline.
            if (outcome is not null and not LanPrintOutcome.Unreachable)
            {
                // Unchanged global precheck path. Named requests may also make a same-bridge room remote.
                if (target is null || outcome is not LanPrintOutcome.NoPrinter)
                    return PrecheckOutcomes.FromLan(outcome, s);
                // NoPrinter for a named target goes on to the relay only when the target names
                // another bridge, no local bridge is set and the relay is connected.
                if (RelayBridgeOf(target) is null || !string.IsNullOrEmpty(route?.LocalBridgeId)
                    || relay is null || !relayConnected())
                    return new PrecheckOutcome.Failed(s.TargetMissing, true);
            }
        }
        // The same internet gate as every account command; no second credential or surface.
        if (relay is null || !relayConnected()) return new PrecheckOutcome.Failed(s.ReasonOffline, true);
        PrecheckOutcome v;
        try
        {
            var bridge = RelayBridgeOf(target);
            var data = bridge is null
                ? await relay.SendAsync(locationId, "print", payload, _relayTimeout, ct).ConfigureAwait(false)
                : await relay.SendToBridgeAsync(locationId, bridge, "print", payload, _relayTimeout, ct).ConfigureAwait(false);
            // The relay reply is mapped with a null error.
            v = PrecheckOutcomes.FromRelay(data, null, s);
        }
        // A relay error is an answered outcome — never retry through a second route.
        catch (HardwareCommandException e) { v = PrecheckOutcomes.FromRelay(null, e.Message, s); }
        // A named residue on another bridge is target framing, not printer absence.
        return target is not null && v is PrecheckOutcome.Failed { Reason: var r, RetrySafe: var sr } && r == s.ReasonNoPrinter
            ? new PrecheckOutcome.Failed(s.TargetMissing, sr) : v;
    }
}
