// Stand-in for the product's own HTTP backend, which can't be had here: the memberships the till sells
// (019 Pos, Money/Membership). POST /admin/commerce/memberships/plans lists an owner's plans at a location
// (op "list") or saves one as the back office does (op "upsert"); POST /admin/commerce/memberships/issue
// issues a membership of a plan to a guest (a code, its last four digits, the expiry its plan's validity
// gives), once per operationId (a repeat answers the same membership with duplicate true); POST
// /admin/commerce/memberships/list lists the memberships issued at a location with their guest, plan, visits or balance
// left and status (active until the expiry). State is kept in
// memory per owner (the body's userId); a refused call answers an error status with {"error": code}.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class PaymentsEndpoints
{
    public static WebApplication MapPaymentsEndpoints(this WebApplication app)
    {
        var gate = new object();
        var plans = new Dictionary<string, JsonObject>(StringComparer.Ordinal); // "owner|planId" → plan
        var issued = new Dictionary<string, JsonObject>(StringComparer.Ordinal); // "owner|operationId" → answer

        static bool Authorized(HttpRequest req) => req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal);
        static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
        static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";
        static long? Long(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) && d == Math.Floor(d) ? (long)d : null;

        app.MapPost("/admin/commerce/memberships/plans", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || Str(body["userId"]) is not { Length: > 0 } owner)
                return Error(400, "bad_request");
            var location = Str(body["locationId"]);
            lock (gate)
            {
                if (Str(body["op"]) == "upsert")
                {
                    if (body["plan"] is not JsonObject plan || Str(plan["id"]) is not { Length: > 0 } id) return Error(400, "plan_required");
                    var saved = (JsonObject)plan.DeepClone();
                    saved["locationId"] = location;
                    plans[owner + "|" + id] = saved;
                    return Results.Json(new JsonObject { ["plan"] = saved.DeepClone() });
                }
                var list = new JsonArray();
                foreach (var (key, plan) in plans)
                    if (key.StartsWith(owner + "|", StringComparison.Ordinal) && Str(plan["locationId"]) is var at && (at == "" || at == location))
                        list.Add(plan.DeepClone());
                return Results.Json(new JsonObject { ["plans"] = list });
            }
        });

        app.MapPost("/admin/commerce/memberships/issue", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || Str(body["userId"]) is not { Length: > 0 } owner)
                return Error(400, "bad_request");
            var operation = Str(body["operationId"]);
            if (operation.Length == 0) return Error(400, "operation_required");
            if (Long(body["priceMinor"]) is not > 0) return Error(400, "bad_price");
            if (Str(body["customerName"]).Length == 0 && Str(body["customerPhone"]).Length == 0) return Error(400, "guest_required");
            lock (gate)
            {
                if (issued.TryGetValue(owner + "|" + operation, out var done))
                {
                    var again = (JsonObject)done.DeepClone();
                    again["duplicate"] = true;
                    return Results.Json(again);
                }
                if (!plans.TryGetValue(owner + "|" + Str(body["planId"]), out var plan) || plan["active"] is JsonValue a && a.TryGetValue<bool>(out var on) && !on)
                    return Error(404, "plan_not_found");
                var code = string.Concat(Enumerable.Range(0, 12).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
                var membership = new JsonObject
                {
                    ["planId"] = Str(plan["id"]), ["planName"] = Str(plan["name"]), ["kind"] = Str(plan["kind"]),
                    ["currency"] = Str(plan["currency"]), ["locationId"] = Str(body["locationId"]), ["last4"] = code[^4..],
                    ["priceMinor"] = Long(body["priceMinor"]), ["customerName"] = Str(body["customerName"]),
                    ["customerPhone"] = Str(body["customerPhone"]), ["visitsLeft"] = Long(plan["visitsTotal"]),
                    ["balanceMinor"] = Str(plan["kind"]) == "balance" ? Long(plan["grantBalanceMinor"]) ?? Long(plan["priceMinor"]) : null,
                    ["expiresAt"] = Long(plan["validityDays"]) is { } days
                        ? DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : null,
                };
                var answer = new JsonObject
                {
                    ["membershipId"] = "mb_" + Guid.NewGuid().ToString("N")[..12], ["code"] = code, ["membership"] = membership, ["duplicate"] = false,
                };
                issued[owner + "|" + operation] = answer;
                return Results.Json(answer.DeepClone());
            }
        });
        // The guest memberships issued at a location (or issued with none named), each active until its expiry.
        app.MapPost("/admin/commerce/memberships/list", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || Str(body["userId"]) is not { Length: > 0 } owner)
                return Error(400, "bad_request");
            var location = Str(body["locationId"]);
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["memberships"] = new JsonArray([.. issued.Where(kv => kv.Key.StartsWith(owner + "|", StringComparison.Ordinal))
                        .Select(kv => kv.Value).Where(a => Str(a["membership"]?["locationId"]) is var at && (at == "" || at == location))
                        .Select(a =>
                        {
                            var m = (JsonObject)a["membership"]!.DeepClone();
                            m["id"] = Str(a["membershipId"]);
                            m["visitsRemaining"] = m["visitsLeft"]?.DeepClone();
                            m["status"] = Str(m["expiresAt"]) is { Length: > 0 } until && string.CompareOrdinal(until, now) <= 0 ? "expired" : "active";
                            return (JsonNode)m;
                        })]),
                });
        });
        return app;
    }
}
