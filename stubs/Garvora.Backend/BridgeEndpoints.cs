// Stand-in for the product's registry of LAN bridges (the PC agents a signed-in user paired), which
// can't be had here. A bridge reports its name and LAN addresses under the user's bearer ID token
// (POST /bridge/lan-endpoints, as the bridge program does when its addresses change); the user's
// devices read the bridges reported to them back (GET /bridge/lan-endpoints, optionally for one
// location; a bridge that named none serves every location) to suggest them. In memory, keyed by the token's sub (not verified: a stand-in).
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class BridgeEndpoints
{
    public static WebApplication MapBridgeEndpoints(this WebApplication app)
    {
        var gate = new object();
        var bridges = new Dictionary<(string Sub, string BridgeId), JsonObject>();

        static string? Sub(HttpRequest req)
        {
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            try { return (string?)PosServiceEndpoints.ClaimsOf(auth["Bearer ".Length..])?["sub"]; }
            catch (InvalidOperationException) { return null; }
        }

        app.MapPost("/bridge/lan-endpoints", async (HttpRequest req) =>
        {
            if (Sub(req) is not { } sub) return Results.Json(new JsonObject { ["error"] = "unauthorized" }, statusCode: 401);
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject b || (string?)b["bridgeId"] is not { Length: > 0 } id)
                return Results.Json(new JsonObject { ["error"] = "validation" }, statusCode: 400);
            lock (gate)
                bridges[(sub, id)] = new JsonObject
                {
                    ["bridgeId"] = id, ["name"] = (string?)b["name"] ?? "", ["locationId"] = (string?)b["locationId"],
                    ["lanAddrs"] = b["lanAddrs"]?.DeepClone() ?? new JsonArray(), ["reportedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                };
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapGet("/bridge/lan-endpoints", (HttpRequest req) =>
        {
            if (Sub(req) is not { } sub) return Results.Json(new JsonObject { ["error"] = "unauthorized" }, statusCode: 401);
            var location = req.Query["locationId"].ToString();
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["bridges"] = new JsonArray(bridges.Where(x => x.Key.Sub == sub && (location.Length == 0 || (string?)x.Value["locationId"] is null || (string?)x.Value["locationId"] == location))
                        .Select(x => (JsonNode?)x.Value.DeepClone()).ToArray()),
                });
        });

        return app;
    }
}
