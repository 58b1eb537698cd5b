// Stand-in for the product's own HTTP backend: linking a venue's local hardware bridge, which can't be had
// here. A till mints a one-time pairing code for one of its account's locations (POST /api/v1/bridge/pair-codes
// {locationId, name} under the user's bearer JWT, read not verified); the bridge redeems it once
// (POST /api/v1/bridge/pair-redeem {code, bridgeId, hostname, devices}: it is then linked to that location, and a
// code used or never minted is a 400); the account's bridges are read back (GET /api/v1/account/summary). The
// brand's CDN serves the bridge release: GET /bridge/latest.json names the installer on the host asked and its
// sha256, computed over the installer blob served at GET /bridge/garvora-bridge-setup.exe. All in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class BridgeInstallEndpoints
{
    public const string Version = "1.4.0";

    public static WebApplication MapBridgeInstallEndpoints(this WebApplication app)
    {
        var gate = new object();
        var codes = new Dictionary<string, (string Owner, string LocationId)>(StringComparer.Ordinal);
        var bridges = new Dictionary<(string Owner, string BridgeId), JsonObject>();
        IResult Error(int status, string code) => Results.Json(new JsonObject { ["errorCode"] = code }, statusCode: status);
        static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length > 0 ? s.Trim() : null;

        app.MapPost("/api/v1/bridge/pair-codes", async (HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who) return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject b || Str(b["locationId"]) is not { } location)
                return Error(400, "validation");
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            lock (gate) codes[code] = (who.Owner, location);
            return Results.Json(new JsonObject { ["code"] = code, ["locationId"] = location });
        });

        app.MapPost("/api/v1/bridge/pair-redeem", async (HttpRequest req) =>
        {
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject b || Str(b["bridgeId"]) is not { } bridgeId)
                return Error(400, "validation");
            lock (gate)
            {
                // A code links once: it is gone when redeemed.
                if (Str(b["code"]) is not { } code || !codes.Remove(code, out var minted)) return Error(400, "invalid_code");
                if (!bridges.TryGetValue((minted.Owner, bridgeId), out var bridge))
                    bridges[(minted.Owner, bridgeId)] = bridge = new JsonObject
                    {
                        ["bridgeId"] = bridgeId, ["homeLocationId"] = minted.LocationId, ["servedLocationIds"] = new JsonArray(),
                    };
                var served = bridge["servedLocationIds"]!.AsArray();
                if (!served.Any(s => Str(s) == minted.LocationId)) served.Add(minted.LocationId);
                bridge["online"] = true;
                bridge["host"] = new JsonObject { ["hostname"] = Str(b["hostname"]) };
                bridge["devices"] = b["devices"]?.DeepClone() ?? new JsonArray();
                return Results.Json(new JsonObject { ["ok"] = true, ["locationId"] = minted.LocationId });
            }
        });

        app.MapGet("/api/v1/account/summary", (HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who) return Error(401, "no_session");
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["bridges"] = new JsonArray(bridges.Where(x => x.Key.Owner == who.Owner).Select(x => (JsonNode?)x.Value.DeepClone()).ToArray()),
                });
        });

        var installer = Encoding.UTF8.GetBytes($"garvora-bridge-setup {Version} (stand-in installer)\n");
        app.MapGet("/bridge/latest.json", (HttpRequest req) => Results.Json(new JsonObject
        {
            ["version"] = Version,
            ["installer"] = $"https://{req.Host}/bridge/garvora-bridge-setup.exe",
            ["installerSha256"] = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
        }));
        app.MapGet("/bridge/garvora-bridge-setup.exe", () => Results.Bytes(installer, "application/octet-stream"));
        return app;
    }
}
