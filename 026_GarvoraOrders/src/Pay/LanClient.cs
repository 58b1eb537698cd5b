using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Pay;

/// <summary>
/// LAN fiscal outcome. Pure and transport-free so the whole branching contract —
/// success, the distinct device-missing diagnostic (404 with an `error` field → its own outcome),
/// a bridge "no LAN route" (404 with no `error` field), and any other
/// HTTP/transport failure — is unit-testable without a network round-trip.
/// </summary>
public abstract record LanSaleOutcome
{
    /// <summary>
    /// The private constructor closes the hierarchy, so the nested records are the only outcomes
    /// and Decide's switch sees every case.
    /// </summary>
    private LanSaleOutcome()
    {
    }

    public sealed record Success(JsonNode? Result) : LanSaleOutcome;

    /// <summary>
    /// outcome.DeviceMissing — the "device missing" diagnostic (sale indeterminate: fiscal
    /// record may or may not exist). Distinct from Failed so the shell renders its own message.
    /// </summary>
    public sealed record DeviceMissing() : LanSaleOutcome
    {
        /// <summary>
        /// A shared instance, since the record carries no data and every copy compares equal.
        /// </summary>
        public static DeviceMissing Instance { get; } = new();
    }

    /// <summary>outcome.Unreachable — the bridge is older than v0.5.0 (404, no `error` field).</summary>
    public sealed record Unreachable(string Cause) : LanSaleOutcome;

    public sealed record Failed(string Error) : LanSaleOutcome;
}

/// <summary>
/// Interprets the HTTP replies of the LAN fiscal route.
/// </summary>
public static class LanFiscal
{
    /// <summary>
    /// Maps the LAN route's reply to an outcome: 2xx is a success carrying the `result` node;
    /// 404 without an `error` field means the bridge has no LAN route at all, 404 with one means
    /// the device is missing; anything else is a failure carrying the bridge's error text.
    /// </summary>
    public static LanSaleOutcome FromHttp(int status, string body)
    {
        if (status is >= 200 and < 300)
        {
            JsonObject? obj = null;
            try
            {
                // A valid JSON array or scalar becomes null here, the same as a body that fails to
                // parse.
                obj = JsonNode.Parse(body) as JsonObject;
            }
            catch (JsonException)
            {
                // fall through: a 2xx whose body is not an object (or is empty) yields a success without a result.
            }

            // DeepClone detaches the node from the parsed object, so the result can be attached to
            // another tree.
            return new LanSaleOutcome.Success(obj?["result"]?.DeepClone());
        }

        if (status == 404)
        {
            // The error field alone decides the 404 branch: a blank or non-string error counts as
            // absent and gives Unreachable.
            if (ParseBridgeError(body) is null)
            {
                // No `error` field at all ⇒ the bridge answered with the old (pre-v0.5.0) LAN route shape
                // — deliberately not treated as a real failure.
                return new LanSaleOutcome.Unreachable("bridge has no LAN fiscal route (older than v0.5.0)");
            }

            return LanSaleOutcome.DeviceMissing.Instance;
        }

        // With no readable error the text falls back to the status code, for example "HTTP 500".
        return new LanSaleOutcome.Failed(ParseBridgeError(body) ?? $"HTTP {status}");
    }

    public static string? ParseBridgeError(string raw)
    {
        try
        {
            // Only a non-blank string counts; a numeric or object error, or a non-object body,
            // yields null.
            if (JsonNode.Parse(raw) is JsonObject obj && obj["error"] is JsonValue err
                && err.TryGetValue<string>(out var message) && !string.IsNullOrWhiteSpace(message))
                return message;
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Pure branching of the success/device-missing/failed arms; any other outcome
    /// (such as Unreachable) yields null.
    /// </summary>
    public static FiscalOutcome? Decide(LanSaleOutcome outcome) => outcome switch
    {
        LanSaleOutcome.Success s => new FiscalOutcome(true, false, null, s.Result, "lan"),
        LanSaleOutcome.DeviceMissing => new FiscalOutcome(false, true, null, null, "lan"),
        LanSaleOutcome.Failed f => new FiscalOutcome(false, false, f.Error, null, "lan"),
        _ => null,
    };
}
