/*
 * Turns print/pay results into PrecheckOutcome values, either from a LanPrintOutcome or from a
 * relay's JSON data plus an error string. Raw error text is mapped to PrecheckText reasons by
 * three case-insensitive regex checks, and each failure carries a RetrySafe flag.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Bill;

public static class PrecheckOutcomes
{
    private static readonly Regex NoPlainText = new("cannot print plain text|fiscal_no_plain_text", RegexOptions.IgnoreCase);
    private static readonly Regex NoDevice = new("no (receipt )?printer|no device|not configured|fiscal_register_only|fiscal register only|404", RegexOptions.IgnoreCase);
    private static readonly Regex BridgeOffline = new("offline|not connected|no bridge|bridge.*unavailable|timeout", RegexOptions.IgnoreCase);

    /// <summary>
    /// Checks run in order and the first match wins, so "no printer timeout" gives ReasonNoPrinter.
    /// Text that matches none is returned unchanged.
    /// </summary>
    public static string Reason(string raw, PrecheckText s) =>
        NoPlainText.IsMatch(raw) ? s.ReasonRegisterNoText
        : NoDevice.IsMatch(raw) ? s.ReasonNoPrinter
        : BridgeOffline.IsMatch(raw) ? s.ReasonNoBridge
        : raw;

    /// <summary>Classify a LAN outcome by its variant — no status codes here.</summary>
    public static PrecheckOutcome FromLan(LanPrintOutcome o, PrecheckText s) => o switch
    {
        LanPrintOutcome.Printed p => p.Via == "fiscal" ? PrecheckOutcome.Fiscal.Instance : PrecheckOutcome.Printed.Instance,
        LanPrintOutcome.Deduped => PrecheckOutcome.Printed.Instance,
        LanPrintOutcome.Queued => PrecheckOutcome.Queued.Instance,
        LanPrintOutcome.NoPrinter => new PrecheckOutcome.Failed(s.ReasonNoPrinter, RetrySafe: true),
        LanPrintOutcome.RouteUnsupported u => new PrecheckOutcome.Failed(u.Detail, RetrySafe: true),
        LanPrintOutcome.Failed f => new PrecheckOutcome.Failed(Reason(f.Error, s), RetrySafe: false),
        _ => new PrecheckOutcome.Failed(s.ReasonNoBridge, RetrySafe: true),
    };

    public static PrecheckOutcome FromRelay(JsonNode? data, string? error, PrecheckText s)
    {
        // An error string wins over any data. Errors containing "timeout" are marked not
        // retry-safe, so "request timeout" becomes Failed(ReasonNoBridge, false).
        if (error is not null)
            return new PrecheckOutcome.Failed(Reason(error, s),
                RetrySafe: !error.Contains("timeout", StringComparison.OrdinalIgnoreCase));

        var o = data as JsonObject;
        var okNode = data is not null ? o?["ok"] : null;
        // ok stays null when it is missing or not a boolean, so only an explicit false fails.
        var ok = okNode is JsonValue v && v.TryGetValue<bool>(out var b) ? (bool?)b : null;
        var queued = o?["queued"] is JsonValue q && q.TryGetValue<bool>(out var qb) && qb;
        var via = o?["via"] is JsonValue jv && jv.TryGetValue<string>(out var sv) ? sv : null;

        // Queued is checked before ok, so {"ok":false,"queued":true} counts as queued.
        if (queued) return PrecheckOutcome.Queued.Instance;
        if (ok == false) return new PrecheckOutcome.Failed(s.ReasonNoPrinter, RetrySafe: true);
        // Null or non-object data falls through to Printed.
        return via == "fiscal" ? PrecheckOutcome.Fiscal.Instance : PrecheckOutcome.Printed.Instance;
    }
}
