// Stand-in for the staff API routes the orders library calls, which can't be had here: the receipt
// ledger (POST /receipts records one sale receipt per opId and numbers it) and staff clocking
// (the owner's clock policy, set by the owner at POST /staff/clock-policy and read at GET,
// GET /staff/shifts?month=, POST /staff/clock clocking the caller on the one StaffClock). State is kept in
// memory per owner; the caller is named by its bearer JWT's claims (read, not verified).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class OrdersEndpoints
{
    public static WebApplication MapOrdersEndpoints(this WebApplication app, StaffClock clock)
    {
        var gate = new object();
        var receipts = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        app.MapPost("/receipts", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Results.Json(new JsonObject { ["error"] = "no_session" }, statusCode: 401);
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || body["opId"]?.GetValue<string>() is not { Length: > 0 } opId
                || body["items"] is not JsonArray { Count: > 0 })
                return Results.Json(new JsonObject { ["error"] = "invalid_receipt" }, statusCode: 400);
            lock (gate)
            {
                // A receipt is recorded once per opId; a repeat gets the first one back.
                var key = who.Owner + "/" + opId;
                if (!receipts.TryGetValue(key, out var receipt))
                {
                    receipt = (JsonObject)body.DeepClone();
                    receipt.Remove("action");
                    receipt["id"] = "rcp-" + (receipts.Count + 1);
                    receipt["number"] = receipts.Keys.Count(k => k.StartsWith(who.Owner + "/", StringComparison.Ordinal)) + 1;
                    receipt["recordedBy"] = who.Sub;
                    receipts[key] = receipt;
                }
                return Results.Json(new JsonObject { ["receipt"] = receipt.DeepClone() });
            }
        });

        // The clock policy is the owner's: set by the owner, read by every session of that owner.
        var policies = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        app.MapGet("/staff/clock-policy", (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Results.Json(new JsonObject { ["error"] = "no_session" }, statusCode: 401);
            lock (gate)
                return Results.Json(policies.TryGetValue(who.Owner, out var p) ? p.DeepClone() : new JsonObject { ["clockGate"] = "off" });
        });
        app.MapPost("/staff/clock-policy", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Results.Json(new JsonObject { ["error"] = "no_session" }, statusCode: 401);
            if (who.Sub != who.Owner) return Results.Json(new JsonObject { ["error"] = "owner_only" }, statusCode: 403);
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || body["clockGate"]?.GetValue<string>() is not { Length: > 0 } gateMode)
                return Results.Json(new JsonObject { ["error"] = "invalid_policy" }, statusCode: 400);
            var policy = new JsonObject
            {
                ["clockGate"] = gateMode, ["clockGateRadiusM"] = body["clockGateRadiusM"]?.DeepClone(), ["locationId"] = body["locationId"]?.DeepClone(),
            };
            lock (gate) policies[who.Owner] = policy;
            return Results.Json(policy.DeepClone());
        });

        app.MapGet("/staff/shifts", (HttpRequest req, string month) =>
        {
            if (Caller(req) is not { } who) return Results.Json(new JsonObject { ["error"] = "no_session" }, statusCode: 401);
            return Results.Json(clock.Shifts(who.Owner, month, who.Sub));
        });

        app.MapPost("/staff/clock", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Results.Json(new JsonObject { ["error"] = "no_session" }, statusCode: 401);
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body) return Results.BadRequest();
            return clock.Clock(who.Owner, who.Sub, body);
        });
        return app;
    }

    private sealed record Account(string Sub, string Owner);

    /// <summary>The account a bearer JWT names: sub, and custom:ownerId (the sub when absent).</summary>
    private static Account? Caller(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var token = auth["Bearer ".Length..];
        try
        {
            if (PosServiceEndpoints.ClaimsOf(token) is not { } c || c["sub"]?.GetValue<string>() is not { Length: > 0 } sub) return null;
            return new Account(sub, c["custom:ownerId"]?.GetValue<string>() ?? sub);
        }
        catch (InvalidOperationException) { return null; }
    }
}
