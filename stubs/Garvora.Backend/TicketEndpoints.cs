// Stand-in for the product's own HTTP backend: the till's risk-event audit (019 PosRiskEvents), which can't be had
// here. POST /admin/storage/pos-audit {event} keeps each event once per owner under its location, month and eventId
// (a resent eventId is stored once, as the real journal's key is); an event without its eventId, type, locationId
// or at is refused with 400 {"error": "bad_event"}. The caller is named by its bearer JWT's claims (read, not
// verified).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class TicketEndpoints
{
    public static WebApplication MapTicketEndpoints(this WebApplication app)
    {
        var gate = new object();
        var events = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        app.MapPost("/admin/storage/pos-audit", async (HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who)
                return Results.Json(new JsonObject { ["error"] = "no_session" }, statusCode: 401);
            JsonObject? ev;
            try { ev = (await JsonNode.ParseAsync(req.Body))?["event"] as JsonObject; }
            catch (JsonException) { ev = null; }
            string? Str(string key) => ev?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
            if (Str("eventId") is not { } id || Str("type") is null || Str("locationId") is not { } loc || Str("at") is not { } at)
                return Results.Json(new JsonObject { ["error"] = "bad_event" }, statusCode: 400);
            var key = $"users/{who.Owner}/pos-audit/{loc.ToUpperInvariant()}/{(at.Length > 7 ? at[..7] : at)}/{id}.json";
            lock (gate) events.TryAdd(key, (JsonObject)ev!.DeepClone());
            return Results.Json(new JsonObject { ["ok"] = true, ["eventId"] = id });
        });
        return app;
    }
}
