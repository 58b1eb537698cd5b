// Stand-in for the product's own support-diagnostics API (/remote/diag/*), which can't be had here. Support asks an
// account for a device's diagnostics (POST /remote/diag/requests {parts, note, locationId, operatorName}); the device
// lists the asks still open (GET /remote/diag/pending) and answers one (POST /remote/diag/{id}/answer {decision,
// device}): an accepted ask, like a report the device sends on its own (POST /remote/diag/self {note, parts,
// device}), gets an upload ticket and base. Under that base the device puts each part (PUT …/part/{part}, header
// X-Diag-Ticket) and completes the upload with each part's status (POST …/complete {parts}); an unknown, declined or
// already completed upload answers 404. GET /remote/diag/{id} shows support what arrived. The caller is named by its
// bearer JWT's claims (read, not verified); state is kept in memory per owner.
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class RemoteDiagEndpoints
{
    public static WebApplication MapRemoteDiagEndpoints(this WebApplication app)
    {
        var gate = new object();
        var diags = new Dictionary<string, (string Owner, JsonObject Diag)>(StringComparer.Ordinal);
        IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
        string? Owner(HttpRequest req) => req.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal)
            ? OrdersMonitorEndpoints.OwnerOf(h[7..]) : null;
        JsonObject Open(string owner, string state, JsonObject fields)
        {
            var id = "dg_" + Guid.NewGuid().ToString("N")[..16];
            fields["id"] = id;
            fields["state"] = state;
            fields["createdAt"] = DateTimeOffset.UtcNow.ToString("O");
            fields["uploads"] = new JsonObject();
            diags[id] = (owner, fields);
            return fields;
        }
        JsonObject Upload(HttpRequest req, JsonObject diag)
        {
            diag["ticket"] = Guid.NewGuid().ToString("N");
            return new JsonObject
            {
                ["state"] = diag["state"]?.DeepClone(), ["uploadTicket"] = diag["ticket"]?.DeepClone(),
                ["uploadBase"] = $"{req.Scheme}://{req.Host}/remote/diag/{diag["id"]}",
                ["uploadExpiresAt"] = DateTimeOffset.UtcNow.AddMinutes(20).ToString("O"),
            };
        }
        // The upload a ticket opens: only an accepted ask or a self report not yet completed.
        JsonObject? Uploading(HttpRequest req, string id) => diags.TryGetValue(id, out var d) && (string?)d.Diag["state"] == "accepted"
            && (string?)d.Diag["ticket"] == req.Headers["X-Diag-Ticket"].ToString() ? d.Diag : null;

        app.MapPost("/remote/diag/requests", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "unauthorized");
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? [];
            lock (gate)
                return Results.Json(Open(owner, "pending", new JsonObject
                {
                    ["parts"] = body["parts"]?.DeepClone() ?? new JsonArray("pos"), ["note"] = body["note"]?.DeepClone(),
                    ["locationId"] = body["locationId"]?.DeepClone(), ["operatorName"] = body["operatorName"]?.DeepClone(),
                }).DeepClone());
        });
        app.MapGet("/remote/diag/pending", (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "unauthorized");
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["requests"] = new JsonArray([.. diags.Values.Where(d => d.Owner == owner && (string?)d.Diag["state"] == "pending")
                        .Select(d => (JsonNode)d.Diag.DeepClone())]),
                });
        });
        app.MapPost("/remote/diag/{id}/answer", async (HttpRequest req, string id) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "unauthorized");
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? [];
            lock (gate)
            {
                if (!diags.TryGetValue(id, out var d) || d.Owner != owner) return Error(404, "not_found");
                if ((string?)d.Diag["state"] != "pending") return Error(409, "answered");
                d.Diag["device"] = body["device"]?.DeepClone();
                if ((string?)body["decision"] != "accept")
                {
                    d.Diag["state"] = "declined";
                    return Results.Json(new JsonObject { ["state"] = "declined" });
                }
                d.Diag["state"] = "accepted";
                return Results.Json(Upload(req, d.Diag));
            }
        });
        app.MapPost("/remote/diag/self", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "unauthorized");
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? [];
            lock (gate)
            {
                var diag = Open(owner, "accepted", new JsonObject
                {
                    ["parts"] = body["parts"]?.DeepClone(), ["note"] = body["note"]?.DeepClone(), ["device"] = body["device"]?.DeepClone(),
                    ["self"] = true,
                });
                diag["ref"] = "R-" + diags.Count;
                var reply = Upload(req, diag);
                reply["id"] = diag["id"]?.DeepClone();
                reply["ref"] = diag["ref"]?.DeepClone();
                return Results.Json(reply);
            }
        });
        app.MapPut("/remote/diag/{id}/part/{part}", async (HttpRequest req, string id, string part) =>
        {
            var text = await new StreamReader(req.Body).ReadToEndAsync();
            lock (gate)
            {
                if (Uploading(req, id) is not { } diag) return Error(404, "not_found");
                diag["uploads"]![part] = text;
                return Results.Json(new JsonObject { ["ok"] = true });
            }
        });
        app.MapPost("/remote/diag/{id}/complete", async (HttpRequest req, string id) =>
        {
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? [];
            lock (gate)
            {
                if (Uploading(req, id) is not { } diag) return Error(404, "not_found");
                diag["state"] = "done";
                diag["partStatus"] = body["parts"]?.DeepClone();
                return Results.Json(new JsonObject { ["state"] = "done" });
            }
        });
        app.MapGet("/remote/diag/{id}", (HttpRequest req, string id) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "unauthorized");
            lock (gate)
                return diags.TryGetValue(id, out var d) && d.Owner == owner ? Results.Json(d.Diag.DeepClone()) : Error(404, "not_found");
        });
        return app;
    }
}
