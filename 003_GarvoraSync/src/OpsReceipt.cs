using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>Parse the checkReceipt response into a <see cref="ServerOutcome"/>, including the
/// ms <c>checkAfter</c> rule.</summary>
public static class OpsReceipt
{
    /// <summary>The pinned receipt-unavailable code: the operation is definitively
    /// uncertain (progress lost), never a completion. A 200 whose result carries it maps to
    /// <see cref="ServerOutcome.Uncertain"/> with this code so the sync loop resolves the
    /// record as <c>Classification = ReceiptUnavailable</c> while the operation row stays
    /// <c>Blocked</c>.</summary>
    public const string ReceiptUnavailable = "receipt_unavailable";

    /// <summary>The top-level <c>state</c> → a <see cref="ServerOutcome"/>; <c>null</c> when
    /// unparseable or unknown. <c>result.checkAfter</c> may be a number or integer string of
    /// seconds, or a date (the delay until it from <paramref name="nowMs"/>); none parseable
    /// ⇒ no delay.</summary>
    public static ServerOutcome? Parse(string body, long nowMs)
    {
        var root = JsonText.ParseObject(body);
        // Non-object or unparseable bodies yield no outcome, which Read reports as an unreadable
        // receipt.
        if (root is null) return null;

        // A missing or non-object `result` becomes an empty object for the checkAfter and
        // code lookups.
        var result = root["result"] as JsonObject ?? new JsonObject();
        // state: top-level state only
        var state = JsonText.Str(root, "state");
        var code = JsonText.Str(result, "code");
        // Parsed for every state but only the pending and uncertain outcomes carry it.
        long? checkAfter = CheckAfterMs(result["checkAfter"], nowMs);

        // States compare case-sensitively; any other spelling falls to null and is treated as
        // unreadable.
        return state switch
        {
            "applied" => new ServerOutcome.Applied(
                JsonText.Str(result, "canonVersion"),
                Ids(),
                JsonText.Str(result, "review"),
                body),
            "rejected" => new ServerOutcome.Rejected(code ?? "rejected", body),
            "conflict" => new ServerOutcome.Conflict(code ?? "conflict", body),
            // Explicitly supplied zero is an immediate receipt retry, not "no response body"
            // and not the entity default of five seconds.
            "pending" => new ServerOutcome.Uncertain("in_progress", checkAfter, body),
            "uncertain" => new ServerOutcome.Uncertain(code ?? "uncertain", checkAfter, body),
            _ => null,
        };

        Dictionary<string, string> Ids()
        {
            var ids = new Dictionary<string, string>();
            // Non-string id values are dropped rather than converted, and a non-object ids field
            // gives an empty map.
            if (result["ids"] is JsonObject o)
                foreach (var kv in o)
                    if (kv.Value is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        ids[kv.Key] = v.GetValue<string>();
            return ids;
        }
    }

    internal static long? CheckAfterMs(JsonNode? v, long nowMs)
    {
        if (v is not JsonValue val) return null;
        switch (val.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.Number:
                // Seconds to ms: 30 becomes 30000; negatives clamp to 0, meaning an immediate
                // check.
                if (val.TryGetValue<long>(out var n)) return Math.Max(0, n * 1000);
                if (val.TryGetValue(out System.Text.Json.JsonElement e) && e.TryGetInt64(out var e64))
                    return Math.Max(0, e64 * 1000);
                // Fractional seconds keep ms precision: 1.5 becomes 1500.
                return (long)Math.Max(0, val.GetValue<double>() * 1000);
            case System.Text.Json.JsonValueKind.String:
                var s = val.GetValue<string>().Trim();
                if (s.Length == 0) return null;
                // The integer form is tried before the date form so "30" is read as seconds, not
                // parsed as a date.
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var digits))
                    return Math.Max(0, digits * 1000); // seconds → ms
                // A date without an offset is taken as UTC; one already past gives 0 rather than a
                // negative delay.
                if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when))
                    return Math.Max(0, when.ToUnixTimeMilliseconds() - nowMs);
                return null; // unparseable ⇒ no delay
        }
        // Booleans, nulls and other kinds give no delay.
        return null;
    }

    /// <summary>Classifies a receipt response from the raw status and body; shared by the HTTP
    /// reader and the scripted double so the 200/404/401/else rule lives in one place.</summary>
    public static ReceiptRead Read(int status, string body, long nowMs)
    {
        switch (status)
        {
            case 200:
                var s = Parse(body, nowMs);
                // An unreadable 200 is a failure but not offline, so it does not stop the drain as
                // a network loss.
                return s != null ? new ReceiptRead.Found(s) : new ReceiptRead.Failed("unreadable receipt", false);
            case 404:
                return ReceiptRead.NotFoundValue;
            case 401:
                return ReceiptRead.UnauthorizedValue;
            // Other statuses, including 5xx, are failures marked not offline.
            default:
                return new ReceiptRead.Failed($"receipt HTTP {status}", false);
        }
    }
}
