// Stand-in for the product's own HTTP backend, which can't be had here: the dispatcher's courier reads, from what the
// courier mode wrote to the orders bucket as the order pipeline stand-in hands it over (PUT /admin/courier/mirror/{owner}).
// GET /courier/presence?locationId: the owner's couriers with a presence who carry an order of that location or whom the
// staff index (StaffBook) places there, each with its last point, age, state (live while online and fresh, seen while
// online but stale, else offline), SOS and the location's orders in hand. GET /courier/track?domain&orderId: the order's
// last track point tagged with the courier holding the order (404 while none). GET /courier/pod?domain&orderId: the link
// to the order's proof-of-delivery photo ({url}), 404 not_found while none.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class CourierEndpoints
{
    private const int FreshSec = 120;

    public static WebApplication MapCourierEndpoints(this WebApplication app)
    {
        var staff = StaffBook.Of(app);
        var gate = new object();
        var mirrors = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        app.MapPut("/admin/courier/mirror/{owner}", async (HttpRequest req, string owner) =>
        {
            if (StaffIndexEndpoints.Claims(req)?.Owner != owner || await JsonNode.ParseAsync(req.Body) is not JsonObject mirror) return Error(403, "forbidden");
            lock (gate) mirrors[owner] = mirror;
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapGet("/courier/presence", (HttpRequest req, string locationId) =>
        {
            if (StaffIndexEndpoints.Claims(req) is not { } c) return Error(401, "auth_required");
            JsonObject mirror;
            lock (gate) mirror = (JsonObject)(mirrors.GetValueOrDefault(c.Owner)?.DeepClone() ?? new JsonObject());
            var orders = (mirror["orders"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            var now = DateTimeOffset.UtcNow;
            var couriers = new JsonArray();
            foreach (var (sub, node) in mirror["presence"] as JsonObject ?? [])
            {
                if (node is not JsonObject point) continue;
                var carried = orders.Where(o => Str(o["courier"]?["sub"]) == sub && Str(o["locationId"]) == locationId
                    && Str(o["status"]) is not ("delivered" or "cancelled" or "rejected") && Str(o["courier"]?["deliveredAt"]).Length == 0).ToList();
                bool placed;
                lock (staff.Gate)
                    placed = staff.Person(c.Owner, sub) is { } person
                        && (person["locationIds"] is not JsonArray at || at.Any(l => Str(l) == locationId));
                if (carried.Count == 0 && !placed) continue;
                int? age = DateTimeOffset.TryParse(Str(point["at"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var seen)
                    ? Math.Max(0, (int)(now - seen).TotalSeconds) : null;
                var online = point["online"] is JsonValue v && v.TryGetValue<bool>(out var on) && on;
                couriers.Add(new JsonObject
                {
                    ["sub"] = sub, ["name"] = Str(point["courierName"]),
                    ["state"] = !online ? "offline" : age is <= FreshSec ? "live" : "seen", ["online"] = online && age is <= FreshSec,
                    ["lat"] = point["lat"]?.DeepClone(), ["lng"] = point["lng"]?.DeepClone(), ["at"] = Str(point["at"]), ["ageSec"] = age,
                    ["activeOrders"] = carried.Count,
                    ["orders"] = new JsonArray([.. carried.Select(o => (JsonNode)new JsonObject
                    {
                        ["orderId"] = Str(o["orderId"]), ["domain"] = Str(o["domain"]), ["status"] = Str(o["status"]),
                        ["pickedUpAt"] = o["courier"]?["pickedUpAt"]?.DeepClone(),
                    })]),
                    ["sos"] = point["sos"]?.DeepClone(),
                });
            }
            return Results.Json(new JsonObject { ["locationId"] = locationId, ["freshSec"] = FreshSec, ["couriers"] = couriers });
        });

        app.MapGet("/courier/track", (HttpRequest req, string domain, string orderId) =>
        {
            if (StaffIndexEndpoints.Claims(req) is not { } c) return Error(401, "auth_required");
            var at = domain.ToUpperInvariant() + "/" + orderId.ToUpperInvariant();
            lock (gate)
            {
                if (mirrors.GetValueOrDefault(c.Owner) is not { } mirror || mirror["tracks"]?[at] is not JsonObject point) return Error(404, "not_found");
                var track = (JsonObject)point.DeepClone();
                if (OrderOf(mirror, at)?["courier"] is JsonObject courier)
                    track["assignment"] = new JsonObject { ["sub"] = Str(courier["sub"]), ["takenAt"] = courier["takenAt"]?.DeepClone() };
                return Results.Json(track);
            }
        });

        app.MapGet("/courier/pod", (HttpRequest req, string domain, string orderId) =>
        {
            if (StaffIndexEndpoints.Claims(req) is not { } c) return Error(401, "auth_required");
            lock (gate)
                return mirrors.GetValueOrDefault(c.Owner)?["pods"]?[domain.ToUpperInvariant() + "/" + orderId.ToUpperInvariant()] is JsonValue url
                    ? Results.Json(new JsonObject { ["url"] = url.DeepClone() })
                    : Error(404, "not_found");
        });
        return app;
    }

    private static JsonObject? OrderOf(JsonObject mirror, string at) => (mirror["orders"] as JsonArray ?? []).OfType<JsonObject>()
        .FirstOrDefault(o => (Str(o["domain"]) + "/" + Str(o["orderId"])).ToUpperInvariant() == at);

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";
}
