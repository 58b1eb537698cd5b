// Stand-in for the product's warehouse-terminal API (the Admin gateway under /admin/tsd), which can't
// be had here. It keeps, per owner, warehouses (each owner starts with "main" and "store"), a catalog, the
// stock by warehouse and product, and the TSD sessions in memory. Products come in through
// catalog/create; session commands (open, line, submit, post, cancel) are idempotent by their
// Idempotency-Key; a posted session moves the stock the next snapshot reads.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class TsdEndpoints
{
    private sealed class Owner
    {
        public readonly List<JsonObject> Warehouses = [];
        public readonly Dictionary<string, JsonObject> Products = new(StringComparer.Ordinal);
        public readonly Dictionary<(string Wh, string Product), double> Stock = new();
        public readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
        public long Rev;
    }

    private sealed class Session
    {
        public required string Id, WarehouseId, Kind, CreatedBy;
        public string Status = "open";
        public long Rev = 1;
        public readonly List<JsonObject> Lines = [];
    }

    /// <summary>The stock sign a posted line of each kind carries; a stocktake sets the count instead.</summary>
    private static readonly Dictionary<string, int> Sign = new(StringComparer.Ordinal)
    {
        ["receipt"] = 1, ["transfer-in"] = 1, ["transfer-out"] = -1, ["writeoff"] = -1, ["return"] = -1,
    };

    public static WebApplication MapTsdEndpoints(this WebApplication app)
    {
        var gate = new object();
        var owners = new Dictionary<string, Owner>(StringComparer.Ordinal);
        var replies = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var tsd = app.MapGroup("/admin/tsd");

        Owner OwnerOf(string id)
        {
            if (!owners.TryGetValue(id, out var o))
            {
                owners[id] = o = new Owner();
                o.Warehouses.Add(new JsonObject { ["id"] = "main", ["locationId"] = "loc-main", ["name"] = "Main", ["primary"] = true });
                o.Warehouses.Add(new JsonObject { ["id"] = "store", ["locationId"] = "loc-store", ["name"] = "Store" });
            }
            return o;
        }

        static bool Authorized(HttpRequest req) => req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal);
        static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
        static async Task<JsonObject?> BodyAsync(HttpRequest req)
        {
            try { return await JsonNode.ParseAsync(req.Body) as JsonObject; } catch (System.Text.Json.JsonException) { return null; }
        }

        JsonObject Summary(Session s) => new()
        {
            ["id"] = s.Id, ["warehouseId"] = s.WarehouseId, ["kind"] = s.Kind, ["status"] = s.Status, ["rev"] = s.Rev,
            ["createdBy"] = new JsonObject { ["sub"] = s.CreatedBy }, ["linesCount"] = s.Lines.Count,
            ["totals"] = new JsonArray(s.Lines.GroupBy(l => (string?)l["productId"] ?? "?" + (string?)l["unknownCode"])
                .Select(g => (JsonNode)new JsonObject
                {
                    [g.Key.StartsWith('?') ? "unknownCode" : "productId"] = g.Key.TrimStart('?'),
                    ["qty"] = g.Sum(l => (double?)l["qtyDelta"] ?? 0),
                }).ToArray()),
        };

        tsd.MapGet("/snapshot", (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var userId = req.Query["userId"].ToString();
            lock (gate)
            {
                var o = OwnerOf(userId);
                if (req.Query["list"] == "warehouses")
                    return Results.Json(new JsonObject { ["warehouses"] = new JsonArray(o.Warehouses.Select(w => (JsonNode)w.DeepClone()).ToArray()) });
                var wh = req.Query["wh"].ToString();
                if (o.Warehouses.FirstOrDefault(w => (string?)w["id"] == wh) is not { } warehouse) return Error(404, "not_found");
                return Results.Json(new JsonObject
                {
                    ["rev"] = o.Rev.ToString(CultureInfo.InvariantCulture), ["full"] = true, ["more"] = false,
                    ["warehouse"] = warehouse.DeepClone(),
                    ["catalog"] = new JsonObject { ["buckets"] = new JsonArray(0), ["products"] = new JsonArray(o.Products.Values.Select(p => (JsonNode)p.DeepClone()).ToArray()) },
                    ["stock"] = new JsonObject
                    {
                        ["full"] = true,
                        ["rows"] = new JsonArray(o.Stock.Where(s => s.Key.Wh == wh)
                            .Select(s => (JsonNode)new JsonObject { ["id"] = s.Key.Product, ["qty"] = s.Value }).ToArray()),
                    },
                });
            }
        });

        tsd.MapPost("/catalog/create", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await BodyAsync(req) is not { } b || (string?)b["name"] is not { Length: > 0 } name) return Error(400, "validation");
            lock (gate)
            {
                var o = OwnerOf((string?)b["userId"] ?? "");
                var code = (string?)b["code"];
                if (code is not null && o.Products.Values.FirstOrDefault(p => p["barcodes"]!.AsArray().Any(c => (string?)c == code)) is { } taken)
                    return Results.Json(new JsonObject { ["error"] = "barcode_taken", ["name"] = (string?)taken["name"] }, statusCode: 409);
                var id = "p-" + (o.Products.Count + 1).ToString(CultureInfo.InvariantCulture);
                var product = new JsonObject
                {
                    ["id"] = id, ["b"] = 0, ["name"] = name, ["unit"] = (string?)b["unit"] ?? "pcs",
                    ["barcodes"] = code is null ? new JsonArray() : new JsonArray(code), ["price"] = (double?)b["price"],
                };
                o.Products[id] = product;
                o.Rev++;
                return Results.Json(new JsonObject { ["product"] = product.DeepClone() });
            }
        });

        tsd.MapPost("/sessions/get", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
                return OwnerOf((string?)b?["userId"] ?? "").Sessions.TryGetValue((string?)b?["sessionId"] ?? "", out var s)
                    ? Results.Json(new JsonObject { ["session"] = Summary(s) })
                    : Error(404, "session_not_found");
        });

        tsd.MapPost("/sessions/list", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            var wh = (string?)b?["warehouseId"];
            var status = (string?)b?["status"];
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["sessions"] = new JsonArray(OwnerOf((string?)b?["userId"] ?? "").Sessions.Values
                        .Where(s => s.WarehouseId == wh && (status is null || s.Status == status))
                        .Select(s => (JsonNode)Summary(s)).ToArray()),
                });
        });

        tsd.MapPost("/sessions/{action}", async (string action, HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await BodyAsync(req) is not { } b) return Error(400, "invalid_json");
            var key = req.Headers["Idempotency-Key"].ToString();
            lock (gate)
            {
                if (key.Length > 0 && replies.TryGetValue(key, out var earlier))
                    return Results.Json(new JsonObject { ["replayed"] = true, ["state"] = "replayed", ["session"] = earlier["session"]?.DeepClone() });
                var reply = Command(OwnerOf((string?)b["userId"] ?? ""), action, b);
                if (reply is null) return Error(404, "tsd_route_unknown");
                if (key.Length > 0) replies[key] = reply;
                return Results.Json(reply);
            }
        });

        JsonObject? Command(Owner o, string action, JsonObject b)
        {
            var sid = (string?)b["sessionId"] ?? "";
            if (action == "open")
            {
                if (!o.Sessions.ContainsKey(sid))
                    o.Sessions[sid] = new Session
                    {
                        Id = sid, WarehouseId = (string?)b["warehouseId"] ?? "", Kind = (string?)b["kind"] ?? "",
                        CreatedBy = (string?)b["userId"] ?? "",
                    };
                return new JsonObject { ["state"] = "applied", ["session"] = Summary(o.Sessions[sid]) };
            }
            if (!o.Sessions.TryGetValue(sid, out var s))
                return new JsonObject { ["state"] = "rejected", ["code"] = "session_not_found" };
            var closed = s.Status is "posted" or "cancelled";
            switch (action)
            {
                case "line":
                    if (closed) return Rejected(s, "closed");
                    var results = new JsonArray();
                    foreach (var line in (b["lines"] as JsonArray ?? []).OfType<JsonObject>())
                    {
                        var pid = (string?)line["productId"];
                        var known = pid is null || o.Products.ContainsKey(pid);
                        if (known) s.Lines.Add((JsonObject)line.DeepClone());
                        results.Add(new JsonObject { ["opId"] = (string?)line["lineOpId"], ["state"] = known ? "applied" : "rejected", ["code"] = known ? null : "not_found" });
                    }
                    s.Rev++;
                    return new JsonObject { ["state"] = "applied", ["items"] = results, ["session"] = Summary(s) };
                case "submit":
                    if (s.Status != "open") return Rejected(s, "invalid_transition");
                    s.Status = "submitted";
                    break;
                case "cancel":
                    if (closed) return Rejected(s, "invalid_transition");
                    s.Status = "cancelled";
                    break;
                case "post":
                    if (closed) return Rejected(s, "closed");
                    if (s.Lines.Any(l => l["unknownCode"] is not null)) return Rejected(s, "unknown_codes_unresolved");
                    if ((string?)b["baseVersion"] is { } bv && bv != s.Rev.ToString(CultureInfo.InvariantCulture)) return Conflict(s, "stale_base");
                    foreach (var g in s.Lines.GroupBy(l => (string)l["productId"]!))
                    {
                        var qty = g.Sum(l => (double?)l["qtyDelta"] ?? 0);
                        var at = (s.WarehouseId, g.Key);
                        if (s.Kind == "stocktake") o.Stock[at] = qty;
                        else
                        {
                            var sign = Sign.GetValueOrDefault(s.Kind);
                            o.Stock[at] = o.Stock.GetValueOrDefault(at) + sign * qty;
                        }
                    }
                    s.Status = "posted";
                    o.Rev++;
                    break;
                default:
                    return null;
            }
            s.Rev++;
            return new JsonObject { ["state"] = "applied", ["session"] = Summary(s) };
        }

        JsonObject Rejected(Session s, string code) => new() { ["state"] = "rejected", ["code"] = code, ["session"] = Summary(s) };
        JsonObject Conflict(Session s, string code) => new() { ["state"] = "conflict", ["code"] = code, ["session"] = Summary(s) };

        return app;
    }
}
