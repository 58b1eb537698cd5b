using System.Text.RegularExpressions;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;

namespace Garvora.Orders.Kiosk;

/// <summary>
/// Translate every print or fiscal reply (LAN bridge, online relay, fiscal receipt) into a kiosk outcome
/// with a reason code. Pure — no I/O.
///
/// Text is classified in this order: no paper → in flight / unresolved fiscal order → outcome unknown →
/// unsupported → no device → offline → generic failure. A generic failure after the job may already have
/// been delivered stays Unknown; otherwise it is an Error.
/// </summary>
public static partial class KioskPrintOutcomes
{
    /// <summary>
    /// Invariant culture keeps case-insensitive matching of the Cyrillic and Georgian fragments
    /// independent of the kiosk's locale.
    /// </summary>
    private const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Any mention of paper counts, so "cover open, timeout" becomes no_paper because this pattern
    /// is tested first.
    /// </summary>
    [GeneratedRegex("paper|бумаг|крышк|cover[\\s_-]?open|no[\\s_-]?paper|ქაღალდ", Ci)] private static partial Regex PaperRe();
    // reason codes and transport aborts after which the print outcome is unknown
    [GeneratedRegex("print_outcome_unknown|print_in_flight|fiscal_order_unresolved|outcome[\\s_-]?unknown|неизвестн|in[\\s_-]?flight|уже выполняется|timeout|timed out|тайм-?аут|unexpected end|reset|broken pipe|canceled|cancelled", Ci)] private static partial Regex UnknownRe();
    [GeneratedRegex("offline|not connected|no bridge|bridge.*unavailable|unreachable|no route to host|connection refused|не на связи|недоступ", Ci)] private static partial Regex OfflineRe();
    // an explicit "no receipt/device/not configured" is NOT bridge offline.
    [GeneratedRegex("no (receipt )?printer|no device|not configured|fiscal_register_only|fiscal register only|not found", Ci)] private static partial Regex NoDeviceRe();
    // fiscal_no_plain_text = structured-job-only driver → unsupported, not a generic bridge failure.
    [GeneratedRegex("unsupported|not supported|cannot print plain text|fiscal_no_plain_text|не поддерж", Ci)] private static partial Regex UnsupportedRe();

    public static KioskPrintResult FromLan(KioskOutputKind kind, LanPrintOutcome o, string opId,
        string deviceId = null, bool explicitDevice = false, string at = null, bool reprint = false)
    {
        KioskPrintResult R(KioskOutputOutcome outcome, string code = null)
            => new(kind, outcome, deviceId, at, reprint, code, opId);
        // Deduped means an earlier identical job already printed, so it is Done too. The discard
        // arm sends any other LanPrintOutcome to Unknown.
        return o switch
        {
            LanPrintOutcome.Printed => R(KioskOutputOutcome.Done),
            LanPrintOutcome.Deduped => R(KioskOutputOutcome.Done),
            LanPrintOutcome.Queued => R(KioskOutputOutcome.Offline, "queued"),
            LanPrintOutcome.NoPrinter => R(KioskOutputOutcome.Error, explicitDevice ? "printer_missing" : "no_printer"),
            LanPrintOutcome.RouteUnsupported => R(KioskOutputOutcome.Unsupported, "route_missing"),
            // failed:<code> — the job may have been delivered, so a generic failure stays Unknown
            LanPrintOutcome.Failed failed => From(R, ClassifyText(failed.Error, true)),
            LanPrintOutcome.Unreachable => R(KioskOutputOutcome.Offline, "bridge_unreachable"),
            _ => R(KioskOutputOutcome.Unknown, "print_outcome_unknown"),
        };
    }

    /// <summary>
    /// The relay's reply. No relay session or no reply ⇒ OFFLINE. A transport error is classified as text
    /// that may already have been delivered. A queued reply is Offline; ok=false is an Error, refined by the
    /// reply's reason code; otherwise the job is Done.
    /// </summary>
    public static KioskPrintResult FromRelay(KioskOutputKind kind, KioskRelayReply result, string opId,
        string deviceId = null, bool explicitDevice = false, string at = null, bool reprint = false,
        bool relayConnected = true)
    {
        KioskPrintResult R(KioskOutputOutcome outcome, string code = null)
            => new(kind, outcome, deviceId, at, reprint, code, opId);
        // A disconnected relay wins even when a reply object is present.
        if (!relayConnected || result == null) return R(KioskOutputOutcome.Offline, "bridge_offline");
        if (result.Error != null)
        {
            var text = string.IsNullOrEmpty(result.Error.Message) ? result.Error.ToString() : result.Error.Message;
            // Passing true means a generic transport failure becomes Unknown "delivery_broken",
            // not Error.
            return From(R, ClassifyText(text, deliveredMayHavePrinted: true)); // transport error: the job may have been delivered
        }
        var raw = result.Data as System.Text.Json.Nodes.JsonObject;
        var ok = KioskJson.BoolOrNull(KioskJson.Get(raw, "ok"));
        var queued = KioskJson.BoolOrNull(KioskJson.Get(raw, "queued")) ?? false;
        // first non-blank reason code: code / errorCode / error
        string code = null;
        foreach (var k in new[] { "code", "errorCode", "error" })
        {
            var v = KioskJson.RawString(KioskJson.Get(raw, k));
            // A whitespace-only value is skipped, so the next key in code, errorCode, error order
            // is tried.
            if (v != null && !string.IsNullOrWhiteSpace(v)) { code = v; break; }
        }
        // Queued is checked before ok, so {ok:false, queued:true} is Offline "queued".
        if (queued) return R(KioskOutputOutcome.Offline, "queued");
        // ok=false with no reason code is reported as a missing printer.
        if (ok == false && code == null) return R(KioskOutputOutcome.Error, explicitDevice ? "printer_missing" : "no_printer");
        if (ok == false)
        {
            var (outcome, c) = ClassifyText(code, false);
            // ClassifyText maps a no-device text to "no_printer". When the caller named a device
            // explicitly, that is narrowed to "printer_missing".
            return R(outcome, outcome == KioskOutputOutcome.Error && explicitDevice && NoDeviceRe().IsMatch(code) ? "printer_missing" : c);
        }
        // A reply with no ok flag at all also counts as Done.
        return R(KioskOutputOutcome.Done);     // ok==true, or no ok flag
    }

    /// <summary>
    /// The fiscal receipt reply. ok is the truth. A skipped receipt depends on whether fiscal receipts are
    /// enabled and on the channel. An order that already has a document counts as done; other errors are
    /// classified as text, where a plain rejection becomes fiscal_rejected.
    /// </summary>
    public static KioskPrintResult FromFiscal(FiscalOutcome fiscal, bool enabled, bool paid,
        string deviceId = null, string at = null, string opId = null)
    {
        // Without a deviceId the channel in fiscal.Via is reported as the device. A fiscal result
        // is never a reprint.
        KioskPrintResult R(KioskOutputOutcome outcome, string code = null)
            => new(KioskOutputKind.Fiscal, outcome, deviceId ?? fiscal?.Via, at, false, code, opId);
        // no receipt was requested (never enabled)
        if (fiscal is null && !enabled) return R(KioskOutputOutcome.NotConfigured);
        // Enabled but nothing returned yet is Pending. An unpaid order carries "pay_at_counter".
        if (fiscal is null) return R(KioskOutputOutcome.Pending, paid ? null : "pay_at_counter");
        // Ok is checked before Skipped, so a reply with both set is Done.
        if (fiscal.Ok) return R(KioskOutputOutcome.Done);
        // skipped — NOT a failure; enabled state and channel decide
        if (fiscal.Skipped && !enabled) return R(KioskOutputOutcome.NotConfigured);
        // Via is compared ordinally and case-sensitively. Any other value, including null, falls
        // through to Unsupported "no_fiscal_device".
        if (fiscal.Skipped && fiscal.Via == "cloud") return R(KioskOutputOutcome.Unknown, "fiscal_relay_unclear");
        if (fiscal.Skipped && fiscal.Via == "lan") return R(KioskOutputOutcome.Offline, "bridge_unreachable");
        if (fiscal.Skipped) return R(KioskOutputOutcome.Unsupported, "no_fiscal_device");
        var raw = fiscal.Error ?? "";
        // an already-issued document counts as done
        if (raw.Contains("fiscal_order_has_document", System.StringComparison.Ordinal))
            return R(KioskOutputOutcome.Done, "fiscal_order_has_document");
        // With false, the generic fallback is Error. A plain rejection or a no-device match is
        // Error here, and becomes "fiscal_rejected".
        var ambiguous = ClassifyText(raw, false);
        // authoritative fiscal rejection is Error; ambiguous keeps its own code
        return R(ambiguous.outcome, ambiguous.outcome == KioskOutputOutcome.Error ? "fiscal_rejected" : ambiguous.code);
    }

    /// <summary>
    /// No receipt was issued at all: an Error with no_order_details when fiscal receipts are enabled,
    /// otherwise NotConfigured.
    /// </summary>
    public static KioskPrintResult FiscalNotIssued(bool enabled, string at = null, string opId = null)
        => enabled
            ? new KioskPrintResult(KioskOutputKind.Fiscal, KioskOutputOutcome.Error, null, at, false, "no_order_details", opId)
            : new KioskPrintResult(KioskOutputKind.Fiscal, KioskOutputOutcome.NotConfigured, null, at, false, null, opId);

    /// <summary>Classify a bridge or relay failure text into an outcome and reason code.</summary>
    internal static (KioskOutputOutcome outcome, string code) ClassifyText(string raw, bool deliveredMayHavePrinted)
    {
        // raw must not be null, because Regex.IsMatch throws on null; FromFiscal passes ""
        // instead. An empty text matches nothing and reaches the generic fallback.
        if (PaperRe().IsMatch(raw)) return (KioskOutputOutcome.NoPaper, "no_paper");
        // an unresolved fiscal binding is degraded, not Error/NoPaper
        if (raw.Contains("print_in_flight", System.StringComparison.Ordinal)) return (KioskOutputOutcome.Unknown, "print_in_flight");
        if (raw.Contains("fiscal_order_unresolved", System.StringComparison.Ordinal)) return (KioskOutputOutcome.Unknown, "fiscal_order_unresolved");
        // Tested before Offline, so "timeout, host unreachable" is Unknown rather than Offline.
        if (UnknownRe().IsMatch(raw)) return (KioskOutputOutcome.Unknown, "print_outcome_unknown");
        if (UnsupportedRe().IsMatch(raw)) return (KioskOutputOutcome.Unsupported, null);
        // Tested before Offline, so "no printer, not connected" is an Error.
        if (NoDeviceRe().IsMatch(raw)) return (KioskOutputOutcome.Error, "no_printer");
        if (OfflineRe().IsMatch(raw)) return (KioskOutputOutcome.Offline, "bridge_offline");
        // a generic failure: while delivery is not ruled out it collapses to Unknown, otherwise it is an Error.
        return deliveredMayHavePrinted ? (KioskOutputOutcome.Unknown, "delivery_broken") : (KioskOutputOutcome.Error, "print_failed");
    }

    /// <summary>
    /// Adapts a classified (outcome, code) pair to the caller's local result builder.
    /// </summary>
    private static KioskPrintResult From(System.Func<KioskOutputOutcome, string, KioskPrintResult> r,
        (KioskOutputOutcome outcome, string code) x) => r(x.outcome, x.code);
}
