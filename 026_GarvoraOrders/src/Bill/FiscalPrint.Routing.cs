using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Pay;

namespace Garvora.Orders.Bill;

/// Routing and result mapping for fiscal receipts.
/// Fiscal output is still printer I/O: invalid/unroutable targets retry; physical or protocol incidents stop.
public static partial class FiscalPrint
{
    public const string Feature = "fiscal-print-docs";
    public const string Target = "fiscal";
    public const int DefaultWidth = 32;
    /// <summary>
    /// Only a JSON string yields text; numbers and booleans give null rather than being converted.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    /// <summary>
    /// Only JSON true or false count, so a string "true" gives null, which Readiness treats as an
    /// old bridge rather than as text support.
    /// </summary>
    static bool? Bool(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    } : null;
    static int? Int(JsonNode? n)
    {
        // Accepts only whole numbers from 1 to 1000, read from the raw JSON text: 80 and 80.0 give
        // 80, while 80.5, 0 and 1001 give null.
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.Number ||
            !double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ||
            d < 1 || d > 1000 || d != Math.Floor(d)) return null;
        return (int)d;
    }
    static FiscalKkt? Kkt(JsonObject d, string? bridgeId, bool offline)
    {
        // A device is dropped unless its kind is the fiscal target and it has a non-empty id;
        // "disabled" excludes it only when it is literally true.
        if (Str(d["kind"]) != Target || Bool(d["disabled"]) == true || Str(d["id"]) is not { Length: > 0 } id) return null;
        // The nested status.state takes precedence over a flat state.
        var state = Str((d["status"] as JsonObject)?["state"]) ?? Str(d["state"]);
        var name = Str(d["name"]);
        // The name falls back to the id. The last argument is true when the bridge is offline or
        // the state is "disconnected" or "error".
        return new(id, bridgeId, name is { Length: > 0 } ? name : id, Bool(d["nonFiscalText"]),
            Int(d["nonFiscalWidth"]), offline || state is "disconnected" or "error");
    }
    /// KKT devices from a bridge-origin devices.list array.
    public static IReadOnlyList<FiscalKkt> Kkts(JsonNode? devicesReply) =>
        (devicesReply as JsonObject)?["devices"] is JsonArray ds
            ? [.. ds.OfType<JsonObject>().Select(d => Kkt(d, null, false)).OfType<FiscalKkt>()] : [];
    /// LAN account inventory; `bridgeId` stays live for /print.
    public static IReadOnlyList<FiscalKkt> KktsFromInventory(JsonNode? accountReply, string? locationId)
    {
        var list = new List<FiscalKkt>();
        // An empty location or a reply without a bridges array gives an empty list, never null.
        if (string.IsNullOrEmpty(locationId) || (accountReply as JsonObject)?["bridges"] is not JsonArray bridges) return list;
        foreach (var b in bridges.OfType<JsonObject>())
        {
            var served = b["servedLocationIds"] as JsonArray;
            var served_here = served is not null && served.Any(x => Str(x) == locationId);
            // A bridge applies here if this is its home location or its served list names it.
            var road_here = Str(b["homeLocationId"]) == locationId || served_here;
            if (!road_here || b["devices"] is not JsonArray devs) continue;
            var online = Bool(b["online"]) == true;
            // An empty bridgeId becomes null, so the device carries no bridge address.
            var bid = Str(b["bridgeId"]) is { Length: > 0 } id ? id : null;
            foreach (var d in devs.OfType<JsonObject>())
            {
                var loc = Str(d["locationId"]);
                // A device with no locationId belongs to its bridge's location; one pinned to
                // another location is skipped even on a matching bridge.
                if (loc is { Length: > 0 } && loc != locationId) continue;
                // Devices of an offline bridge stay listed, only flagged.
                if (Kkt(d, bid, !online) is { } k) list.Add(k);
            }
        }
        return list;
    }
    public static bool Supported(JsonNode? healthReply) =>
        (healthReply as JsonObject)?["features"] is JsonArray fs && fs.Any(x => Str(x) == Feature);
    /// Operator readiness; a named device is authoritative.
    public static (FiscalReadiness Result, int? Width) Readiness(JsonNode? devicesReply, string? deviceId)
    {
        var known = Kkts(devicesReply);
        var named = deviceId is { Length: > 0 };
        // A named device has no fallback: if that id is missing, the result is NoKkt. Without a
        // name, a device with text support is preferred, otherwise the first one.
        var k = named
            ? known.FirstOrDefault(x => x.DeviceId == deviceId)
            : known.FirstOrDefault(x => x.NonFiscalText == true) ?? known.FirstOrDefault();
        if (k is null) return (FiscalReadiness.NoKkt, null);
        // The checks run in this order: a missing or non-boolean nonFiscalText reads as an old
        // bridge, and only an explicit false reads as no text support.
        if (k.NonFiscalText == null) return (FiscalReadiness.BridgeOld, null);
        if (k.NonFiscalText != true) return (FiscalReadiness.NoText, null);
        // Width may be null; Preview then uses DefaultWidth.
        return (FiscalReadiness.Ready, k.Width);
    }
    /// fiscal.print arguments. `opId` is single-try identity rather than retry identity.
    public static JsonObject Payload(PrintDocument document, string opId, string kind, string? deviceId)
    {
        var o = new JsonObject
        {
            ["document"] = document.ToJson(),
            ["opId"] = opId,
            ["target"] = Target,
            ["intent"] = kind,
        };
        // Preserve a named device only; no nonempty sentinel implies intent.
        // Omission keeps the stable bridge default.
        if (!string.IsNullOrWhiteSpace(deviceId)) o["deviceId"] = deviceId;
        return o;
    }
    /// <summary>
    /// Patterns match anywhere in the text, ignoring case. Refusal tests them in this order, so
    /// text with both a busy and a no-device token reports busy.
    /// </summary>
    [GeneratedRegex("fiscal_busy|fiscal register is busy", RegexOptions.IgnoreCase)]
    private static partial Regex BusyRx();
    [GeneratedRegex("fiscal_register_only|fiscal register only", RegexOptions.IgnoreCase)]
    private static partial Regex OnlyRx();
    [GeneratedRegex("fiscal_no_plain_text|cannot print plain text", RegexOptions.IgnoreCase)]
    private static partial Regex NoTextRx();
    [GeneratedRegex("no_fiscal_device|no fiscal device", RegexOptions.IgnoreCase)]
    private static partial Regex NoKktRx();
    /// Retry-safe rejection token -> (reason, retry-safe); anything else is null.
    public static (string Reason, bool Retry)? Refusal(string raw, FiscalPrintTexts t) =>
        BusyRx().IsMatch(raw) ? (t.ReasonBusy, true)
        : OnlyRx().IsMatch(raw) ? (t.ReasonNotAllowed, true)
        : NoTextRx().IsMatch(raw) ? (t.ReasonNoText, true)
        // The only selector rejection token.
        : NoKktRx().IsMatch(raw) ? (t.ReasonNoKkt, true)
        : null;
    /// Newest rejection wins over relay or transport framing.
    public static PrecheckOutcome? Outcome(LanPrintOutcome lan, PrecheckText s, FiscalPrintTexts t) => lan switch
    {
        // The fiscal mode may write a sale or Z-report.
        // Only a fiscal or unnamed route confirms it; any other route reports Printed.
        LanPrintOutcome.Printed p when p.Via is null || p.Via == Target => PrecheckOutcome.Fiscal.Instance,
        LanPrintOutcome.Printed => PrecheckOutcome.Printed.Instance,
        LanPrintOutcome.Deduped => PrecheckOutcome.Fiscal.Instance,
        LanPrintOutcome.Queued => PrecheckOutcome.Queued.Instance,
        LanPrintOutcome.NoPrinter => new PrecheckOutcome.Failed(t.ReasonNoKkt, true),
        // Role-pinned selector diagnostic; replacing it with receipt text would mask the fault.
        LanPrintOutcome.RouteUnsupported u => new PrecheckOutcome.Failed(u.Detail, true),
        LanPrintOutcome.Failed f when Refusal(f.Error, t) is var r && r is not null => new PrecheckOutcome.Failed(r.Value.Reason, r.Value.Retry),
        LanPrintOutcome.Failed f => new PrecheckOutcome.Failed(PrecheckOutcomes.Reason(f.Error, s), false),
        _ => null,
    };
    /// Split answer from relay rejection; either form is request-bound metadata.
    public static PrecheckOutcome Outcome(JsonNode? relayData, string? error, PrecheckText s, FiscalPrintTexts t)
    {
        // A flat error takes precedence; relayData is not inspected then.
        if (error is not null)
            return Refusal(error, t) is var er && er is not null ? new PrecheckOutcome.Failed(er.Value.Reason, er.Value.Retry) : PrecheckOutcomes.FromRelay(null, error, s);
        // Only a string data.error is checked for refusal tokens.
        var raw = Str((relayData as JsonObject)?["error"]);
        // A data.error rejection is retry-safe like the flat form.
        if (raw is not null && Refusal(raw, t) is var r && r is not null) return new PrecheckOutcome.Failed(r.Value.Reason, r.Value.Retry);
        // A rejected `fiscal` selector is not an empty receipt path.
        // The role code shares the fiscal "no KKT" operator text.
        return PrecheckOutcomes.FromRelay(relayData, null, s) switch
        {
            PrecheckOutcome.Failed => new PrecheckOutcome.Failed(t.ReasonNoKkt, true),
            PrecheckOutcome.Printed => PrecheckOutcome.Fiscal.Instance,
            var other => other,
        };
    }
    /// Pre-send readiness refusal; null leaves success/fault mapping to Outcome.
    public static PrecheckOutcome.Failed? ReadinessFailure(FiscalReadiness r, FiscalPrintTexts t) => r switch
    {
        FiscalReadiness.BridgeOld => new PrecheckOutcome.Failed(t.ReasonBridgeOld, true),
        FiscalReadiness.NoKkt => new PrecheckOutcome.Failed(t.ReasonNoKkt, true),
        FiscalReadiness.NoText => new PrecheckOutcome.Failed(t.ReasonNoText, true),
        _ => null,
    };
    /// Preview is also hardware-free.
    public static PrintDocument Preview(PrintDocument doc, string? label, int? width)
    {
        // Widths outside 16 to 64 fall back to 32, so an accepted width of 80 previews at 32.
        var w = width is { } c && c is >= 16 and <= 64 ? c : DefaultWidth;
        var o = new List<string> { "*** " + (string.IsNullOrEmpty(label) ? "DOCUMENT" : label) + " ***", "NOT A FISCAL DOCUMENT" };
        // CRLF and lone CR become LF before splitting, and tabs become one space, so each entry is
        // one physical line.
        void Text(string s) => o.AddRange(s.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n'));
        foreach (var l in doc.Lines)
        {
            switch (l.Type ?? "text")
            {
                // A count of zero or less still emits one blank line.
                case "feed": for (var i = 0; i < Math.Max(1, l.Count ?? 1); i++) o.Add(""); break;
                case "rule": o.Add(new string('-', w)); break;
                case "cols":
                {
                    var L = l.Left ?? ""; var R = l.Right ?? "";
                    // Widths are counted in runes, not UTF-16 units. With w=32, "Total" and
                    // "12.50" leave 22 spaces.
                    var pad = w - Runes(L) - Runes(R);
                    // At least one space must separate the columns; otherwise the left text prints
                    // alone and the right is right-aligned on its own line, unpadded if it is
                    // wider than w.
                    if (pad >= 1) o.Add(L + new string(' ', pad) + R);
                    else { Text(L); if (R.Length > 0) o.Add(new string(' ', Math.Max(0, w - Runes(R))) + R); }
                    break;
                }
                case "barcode" or "qr": if (l.Code is { Length: > 0 } code) Text(code); break; // code is the information, not the glyph
                case "image": break; // graphics have no text form
                default: Text(l.Text ?? ""); break;
            }
        }
        // Every output line is plain text at width w; the cut setting carries over.
        return new PrintDocument(w, o.Select(x => new PrintLine(null, x, null)).ToList(), doc.Cut);
    }
    /// <summary>
    /// A surrogate pair counts once, but each combining mark counts separately.
    /// </summary>
    static int Runes(string s) => s.EnumerateRunes().Count();
}
