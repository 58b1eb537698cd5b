// Stand-in for the product's own HTTP backend: the call center's journal the till's last-caller command reads
// (019's LastCallerClient, POST /admin/kb/coach/callcenter). "live" answers the location's calls, newest first;
// "outcome" marks a call as ending in an order (its orderId), and an unknown call is refused. The calls themselves
// come from the venue's telephony, which can't be had here: "call" is that side's intake ({locationId, callerE164,
// line, direction, startedAt, endedAt}), kept per owner. Every answer comes from the request and this state.
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class KitchenEndpoints
{
    public static WebApplication MapKitchenEndpoints(this WebApplication app)
    {
        var gate = new object();
        var calls = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal); // "owner|location" → calls

        static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
        static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

        app.MapPost("/admin/kb/coach/callcenter", async (HttpRequest req) =>
        {
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || OrdersMonitorEndpoints.OwnerOf(auth["Bearer ".Length..]) is not { } owner)
                return Error(401, "auth_required");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body) return Error(400, "bad_request");
            var location = Str(body["locationId"]);
            if (location.Length == 0) return Error(400, "location_required");
            lock (gate)
            {
                var journal = calls.TryGetValue(owner + "|" + location, out var list) ? list : calls[owner + "|" + location] = [];
                switch (Str(body["action"]))
                {
                    case "call":
                        var call = new JsonObject
                        {
                            ["callId"] = "call-" + (journal.Count + 1), ["callerE164"] = Str(body["callerE164"]), ["line"] = Str(body["line"]),
                            ["direction"] = Str(body["direction"]) is { Length: > 0 } d ? d : "in",
                            ["startedAt"] = Str(body["startedAt"]) is { Length: > 0 } s ? s : DateTimeOffset.UtcNow.ToString("O"),
                            ["endedAt"] = body["endedAt"]?.DeepClone(),
                        };
                        journal.Add(call);
                        return Results.Json(new JsonObject { ["callId"] = call["callId"]!.DeepClone() });
                    case "live":
                        return Results.Json(new JsonObject { ["calls"] = new JsonArray([.. Enumerable.Reverse(journal).Select(c => (JsonNode)c.DeepClone())]) });
                    case "outcome":
                        if (journal.FirstOrDefault(c => Str(c["callId"]) == Str(body["callId"])) is not { } known) return Error(404, "call_not_found");
                        known["outcome"] = Str(body["outcome"]);
                        known["orderId"] = Str(body["orderId"]);
                        return Results.Json(new JsonObject { ["ok"] = true });
                    default:
                        return Error(400, "unknown_action");
                }
            }
        });
        return app;
    }
}
