using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill;

/// <summary>What the service can answer with for print/pay.</summary>
public abstract record LanPrintOutcome
{
    /// <summary>
    /// The private constructor keeps the variant set closed, so switches over it only need the
    /// nested records plus a default.
    /// </summary>
    private LanPrintOutcome() { }

    public sealed record Printed(string? Via = null) : LanPrintOutcome;
    public sealed record Deduped : LanPrintOutcome
    {
        public static readonly Deduped Instance = new();
    }
    public sealed record Queued : LanPrintOutcome
    {
        public static readonly Queued Instance = new();
    }
    /// <summary>reach the route, but no receipt device configured (404)</summary>
    public sealed record NoPrinter : LanPrintOutcome
    {
        public static readonly NoPrinter Instance = new();
    }
    /// <summary>bridge lacks an endpoint entirely — older build, update needed</summary>
    public const string RouteMissing = "bridge has no LAN device routes — update the bridge";
    public sealed record RouteUnsupported(string Detail) : LanPrintOutcome;
    public sealed record Failed(string Error) : LanPrintOutcome;
    /// <summary>connection-level — nothing is listening</summary>
    public sealed record Unreachable(string Reason) : LanPrintOutcome;

    /// <summary>Pure mapping from an HTTP response (status + JSON body) to the
    /// contract — unit-testable without a live bridge.</summary>
    public static LanPrintOutcome FromHttp(int status, string? body)
    {
        JsonObject? obj;
        // Empty, malformed or non-object bodies all become null, so the status code alone decides
        // the outcome.
        try { obj = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject; }
        catch (System.Text.Json.JsonException) { obj = null; }

        static string? Str(JsonObject? o, string k) =>
            o?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        static bool Bool(JsonObject? o, string k) =>
            o?[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

        var error = Str(obj, "error");
        // A blank error string counts as absent, which matters for the 404 split below.
        error = !string.IsNullOrWhiteSpace(error) ? error : null;

        var httpOk = status is >= 200 and < 300;
        // Queued is tested before the success range, so a 202 or a queued flag on any status never
        // reads as printed or failed.
        if (status == 202 || Bool(obj, "queued")) return Queued.Instance;
        // Dedup is honoured only on a 2xx status; a deduped flag on an error status falls through.
        if (httpOk && Bool(obj, "deduped")) return Deduped.Instance;
        if (httpOk) return new Printed(Str(obj, "via"));
        // A 404 without an "error" field means the bridge lacks the route
        // (older build); a 404 with one means no receipt device is configured.
        if (status == 404 && error is null) return new RouteUnsupported(RouteMissing);
        if (status == 404) return NoPrinter.Instance;
        // With no error text the status is shown, so a 500 becomes "HTTP 500".
        return new Failed(error ?? $"HTTP {status}");
    }
}
