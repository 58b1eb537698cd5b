// Stand-in for the product's own HTTP backend: the till's ad-screen control (019 Pos, Service/AdScreen) and the
// network stock of one product (Service/StockReserve), which can't be had here. POST /signage/ops takes a batch of
// operator ops for one location's screens ({userId, locationId, ops, clientVersion}), checks each op, keeps the ops
// applied and the location's version in memory per owner, and answers the new version; a batch sent over a version
// older than the one kept is refused as a conflict. POST /admin/inventory/stock-matrix answers a product's stock from
// the stand-in's PosStock (one count for every location of the owner, the holds already taken off); a good it does
// not track is answered as untracked.
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class ServiceFeatureEndpoints
{
    private static readonly HashSet<string> MonitorOps = ["pause", "resume", "setEnabled"];
    private static readonly HashSet<string> LocationOps = ["pauseLocation", "resumeLocation", "exclude", "include"];

    public static WebApplication MapServiceFeatureEndpoints(this WebApplication app)
    {
        var gate = new object();
        var screens = new Dictionary<(string Owner, string Location), (long Version, JsonArray Ops)>();
        IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

        app.MapPost("/signage/ops", async (HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who) return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || Str(body, "locationId") is not { } loc
                || body["ops"] is not JsonArray ops || ops.Count == 0)
                return Error(400, "invalid_request");
            foreach (var op in ops)
            {
                var kind = Str(op as JsonObject, "op");
                var valid = kind is not null && (MonitorOps.Contains(kind) ? Str((JsonObject)op!, "monitorId") is not null
                    : LocationOps.Contains(kind) && (kind is not ("exclude" or "include") || Str((JsonObject)op!, "itemId") is not null));
                if (!valid) return Error(400, "invalid_op");
            }
            var client = body["clientVersion"] is JsonValue v && v.TryGetValue<long>(out var cv) ? cv : 0;
            lock (gate)
            {
                var key = (who.Owner, loc);
                var (version, applied) = screens.GetValueOrDefault(key, (0, new JsonArray()));
                if (client < version) return Error(409, "version_conflict");
                foreach (var op in ops) applied.Add(op!.DeepClone());
                screens[key] = (version + 1, applied);
                return Results.Json(new JsonObject { ["version"] = version + 1, ["applied"] = applied.Count });
            }
        });

        var stock = PosStock.Of(app);
        app.MapPost("/admin/inventory/stock-matrix", async (HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who) return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || Str(body, "productId") is not { } product)
                return Error(400, "invalid_request");
            var left = stock.Available(who.Owner, product);
            return Results.Json(new JsonObject
            {
                ["productId"] = product, ["tracked"] = left is not null,
                ["locations"] = left is { } qty
                    ? new JsonArray(new JsonObject { ["locationId"] = "", ["locationName"] = "", ["qty"] = qty, ["reserved"] = 0 })
                    : new JsonArray(),
            });
        });
        return app;
    }

    private static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
}
