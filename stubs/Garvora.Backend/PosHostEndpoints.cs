// Stand-in for the product's own HTTP backend: the till's remote approvals (019 Pos, Host), which can't be had
// here. A cashier's request waits, per owner, until a manager decides it from another device; the till then
// consumes an approved request once, bound to the check it was asked for (its params and content hashes). The decider
// is recorded with their role, as the staff PIN verify answers it: the owner's, else what the owner's staff index
// (StaffBook) holds for them, found by their sub or, signed in on the user pool, their email.
// A caller is named by its id token's claims (read, not verified), sent raw or as a bearer.
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class PosHostEndpoints
{
    private const string Path = "/admin/staff/pos-approvals";
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    public static WebApplication MapPosHostEndpoints(this WebApplication app)
    {
        var gate = new object();
        var staff = StaffBook.Of(app);
        var requests = new Dictionary<string, JsonObject>(StringComparer.Ordinal);   // owner/id → request

        JsonObject? Find(string owner, string id)
        {
            if (!requests.TryGetValue(owner + "/" + id, out var r)) return null;
            // A pending request past its time is expired from then on.
            if (Str(r, "status") == "pending" && DateTimeOffset.Parse(Str(r, "expiresAt")!) < DateTimeOffset.UtcNow)
                r["status"] = "expired";
            return r;
        }

        app.MapPost(Path, async (HttpRequest req) =>
        {
            if (Claims(req) is not { } who) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            if (Str(body, "locationId") is not { Length: > 0 } loc || Str(body, "kind") is not { Length: > 0 } kind)
                return Error(400, "location_and_kind_required");
            var request = new JsonObject
            {
                ["id"] = "apr-" + Guid.NewGuid().ToString("N")[..12], ["locationId"] = loc, ["kind"] = kind,
                ["detail"] = Str(body, "detail"), ["note"] = Str(body, "note"), ["status"] = "pending",
                ["expiresAt"] = DateTimeOffset.UtcNow.Add(Lifetime).ToString("O"),
                ["orderId"] = Str(body, "orderId"), ["orderNumber"] = Str(body, "orderNumber"),
                ["scope"] = body["scope"]?.DeepClone(), ["snapshot"] = body["snapshot"]?.DeepClone(),
                ["paramsHash"] = Str(body, "paramsHash"), ["contentHash"] = Str(body, "contentHash"),
                ["requestedBy"] = Person(who),
            };
            lock (gate) requests[who.Owner + "/" + (string)request["id"]!] = request;
            return Results.Json(new JsonObject { ["request"] = request.DeepClone() });
        });

        // The manager's device lists the requests still waiting at a location.
        app.MapGet(Path, (HttpRequest req, string locationId) =>
        {
            if (Claims(req) is not { } who) return Error(401, "auth_required");
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["requests"] = new JsonArray([.. requests.Keys.Where(k => k.StartsWith(who.Owner + "/", StringComparison.Ordinal))
                        .Select(k => Find(who.Owner, k[(who.Owner.Length + 1)..])!)
                        .Where(r => Str(r, "locationId") == locationId && Str(r, "status") == "pending")
                        .Select(r => r.DeepClone())]),
                });
        });

        app.MapGet(Path + "/{id}", (HttpRequest req, string id) =>
        {
            if (Claims(req) is not { } who) return Error(401, "auth_required");
            lock (gate)
                return Find(who.Owner, id) is { } r ? Results.Json(new JsonObject { ["request"] = r.DeepClone() }) : Error(404, "not_found");
        });

        // A manager approves or denies a waiting request.
        app.MapPost(Path + "/{id}/decide", async (HttpRequest req, string id) =>
        {
            if (Claims(req) is not { } who) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            string? role;
            lock (staff.Gate)
                role = staff.RoleOf(who.Owner, who.Sub, who.Email);
            lock (gate)
            {
                if (Find(who.Owner, id) is not { } r) return Error(404, "not_found");
                if (Str(r, "status") != "pending") return Refused("not_pending", r);
                r["status"] = Str(body, "decision") == "approve" ? "approved" : "denied";
                r["decidedBy"] = Person(who);
                r["decidedBy"]!["role"] = role;
                r["decisionNote"] = Str(body, "note");
                return Results.Json(new JsonObject { ["request"] = r.DeepClone() });
            }
        });

        app.MapPost(Path + "/{id}/cancel", (HttpRequest req, string id) =>
        {
            if (Claims(req) is not { } who) return Error(401, "auth_required");
            lock (gate)
            {
                if (Find(who.Owner, id) is not { } r) return Error(404, "not_found");
                if (Str(r, "status") is "pending" or "approved") r["status"] = "cancelled";
                return Results.Json(new JsonObject { ["request"] = r.DeepClone() });
            }
        });

        // The till takes an approved request once; the same operation id asking again gets the same grant.
        app.MapPost(Path + "/{id}/consume", async (HttpRequest req, string id) =>
        {
            if (Claims(req) is not { } who) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            lock (gate)
            {
                if (Find(who.Owner, id) is not { } r) return Error(404, "not_found");
                if (Str(r, "status") == "consumed" && Str(r, "consumedOpId") == Str(body, "opId"))
                    return Results.Json(new JsonObject { ["request"] = r.DeepClone(), ["grant"] = Str(r, "grant") });
                if (Str(r, "status") != "approved") return Refused("not_approved", r);
                if (Str(r, "paramsHash") != Str(body, "paramsHash") || Str(r, "contentHash") != Str(body, "contentHash"))
                    return Refused("check_changed", r);
                r["status"] = "consumed";
                r["consumedOpId"] = Str(body, "opId");
                r["grant"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                return Results.Json(new JsonObject { ["request"] = r.DeepClone(), ["grant"] = Str(r, "grant") });
            }
        });
        return app;
    }

    private sealed record Caller(string Owner, string Sub, string? Name, string? Email);

    private static JsonObject Person(Caller who) => new() { ["sub"] = who.Sub, ["name"] = who.Name };

    private static IResult Refused(string code, JsonObject request) =>
        Results.Json(new JsonObject { ["error"] = code, ["request"] = request.DeepClone() }, statusCode: 409);

    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static async Task<JsonObject> BodyAsync(HttpRequest req) =>
        await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject();

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    /// <summary>The caller: the owner it acts for (its ownerId claim, else its own sub), its sub, name and email.</summary>
    private static Caller? Claims(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : header.Trim();
        if (token.Split('.').Length != 3 || PosServiceEndpoints.ClaimsOf(token) is not { } claims) return null;
        try
        {
            if (claims["sub"]?.GetValue<string>() is not { } sub) return null;
            return new Caller(claims["custom:ownerId"]?.GetValue<string>() ?? sub, sub,
                claims["name"]?.GetValue<string>() ?? claims["email"]?.GetValue<string>(), claims["email"]?.GetValue<string>());
        }
        catch (InvalidOperationException) { return null; }
    }
}
