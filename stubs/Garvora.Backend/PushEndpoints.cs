// Stand-in for the cloud's push registry, which can't be had here: an app installation registered for push
// (PUT /push/installations/{id} {surface, platform, provider, token, ownerId, …}) under the owner its JWT names, and
// removed (DELETE /push/installations/{id}?surface=&ownerId=). It keeps the registrations in memory and sends no push:
// the push service itself (WNS) is Windows'.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class PushEndpoints
{
    public static WebApplication MapPushEndpoints(this WebApplication app)
    {
        // Installation id and surface → the registration as it was put.
        var installations = new ConcurrentDictionary<(string Id, string Surface), JsonObject>();

        app.MapPut("/push/installations/{id}", async (HttpRequest req, string id) =>
        {
            if (Caller(req) is not { } owner) return Error(401, "not_signed_in");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body
                || Str(body, "surface") is not { } surface || Str(body, "provider") is null || Str(body, "token") is null)
                return Error(400, "invalid_installation");
            // A session registers for its own owner only.
            if (Str(body, "ownerId") != owner) return Error(403, "owner_mismatch");
            body["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            installations[(id, surface)] = body;
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapDelete("/push/installations/{id}", (HttpRequest req, string id) =>
        {
            if (Caller(req) is not { } owner) return Error(401, "not_signed_in");
            var surface = req.Query["surface"].ToString();
            var removed = installations.TryGetValue((id, surface), out var held) && Str(held, "ownerId") == owner
                && installations.TryRemove((id, surface), out _);
            return Results.Json(new JsonObject { ["ok"] = true, ["removed"] = removed });
        });
        return app;
    }

    private static string? Caller(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.Ordinal) ? OrdersMonitorEndpoints.OwnerOf(auth["Bearer ".Length..]) : null;
    }

    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
}
