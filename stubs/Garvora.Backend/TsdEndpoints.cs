// Stand-in for the product's warehouse-terminal API (the Admin gateway under /admin/tsd), which can't
// be had here. It keeps, per owner, warehouses (each owner starts with "main" and "store", both in RU), a
// catalog, the stock by warehouse and product (and by cell and lot), the TSD sessions, tasks, pick lists,
// purchase orders, cuttings, the marking-code registry, the UPDs of posted transfers, invoice
// recognitions and uploaded photos in memory. Products come in through catalog/create; every command
// is idempotent by its Idempotency-Key; a posted session moves the stock the next snapshot reads (a
// stocktake sets it, a repricing sets prices, an aggregation packs codes into a box). A session's rev
// is its content's (lines, counts, resolutions), which a post names as its base. The snapshot offers
// the operations the warehouse allows, its settings, lots and cells. The caller's sub is read from the
// bearer ID token's claims (not verified: a stand-in).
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
        public readonly Dictionary<(string Wh, string Product, string Cell), double> Placed = new();
        public readonly List<JsonObject> Cells = [];
        public readonly List<JsonObject> Suppliers = [];
        public readonly List<JsonObject> Orders = [];
        public readonly Dictionary<string, JsonObject> Tasks = new(StringComparer.Ordinal);
        public readonly Dictionary<string, JsonObject> PickLists = new(StringComparer.Ordinal);
        public readonly Dictionary<string, JsonObject> Codes = new(StringComparer.Ordinal);
        public readonly Dictionary<(string Wh, string Product, string? Lot, string? Expiry), double> Lots = new();
        public readonly Dictionary<string, JsonObject> Recognitions = new(StringComparer.Ordinal);
        public readonly List<JsonObject> Upds = [];
        public int Cuttings;
        public long Rev;
    }

    private sealed class Session
    {
        public required string Id, WarehouseId, Kind, CreatedBy;
        public string Status = "open";
        public long Rev = 1;
        public readonly List<JsonObject> Lines = [];
        public readonly List<JsonObject> Counts = [];
        public readonly Dictionary<string, string?> Resolutions = new(StringComparer.Ordinal);
        public JsonObject Open = new();
        public JsonObject? Posted;
        public string CreatedAt = "", PostedAt = "";
    }

    private static readonly string[] Operations =
    [
        "price-check", "barcode-collect", "receipt", "putaway", "transfer-out", "transfer-in", "relocation", "picking", "stocktake",
        "writeoff", "return", "repricing", "label-audit", "marking-aggregate", "marking-disaggregate", "marking-introduce", "egais", "vetis",
        "purchase-order", "cutting",
    ];
    private static readonly HashSet<string> RuOnly = ["marking-aggregate", "marking-disaggregate", "marking-introduce", "egais", "vetis"];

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
        var keyed = new Dictionary<string, (int Status, JsonObject Body)>(StringComparer.Ordinal);
        // Photos by the key a signed upload URL names: null until the bytes are PUT there.
        var uploads = new Dictionary<string, byte[]?>(StringComparer.Ordinal);
        var photoOps = new Dictionary<string, string>(StringComparer.Ordinal);
        var tsd = app.MapGroup("/admin/tsd");

        Owner OwnerOf(string id)
        {
            if (!owners.TryGetValue(id, out var o))
            {
                owners[id] = o = new Owner();
                o.Warehouses.Add(new JsonObject
                {
                    ["id"] = "main", ["locationId"] = "loc-main", ["name"] = "Main", ["primary"] = true, ["country"] = "RU", ["currency"] = "RUB",
                });
                o.Warehouses.Add(new JsonObject { ["id"] = "store", ["locationId"] = "loc-store", ["name"] = "Store", ["country"] = "RU", ["currency"] = "RUB" });
                foreach (var (code, route) in new[] { ("A-01", 1), ("A-02", 2), ("B-01", 3) })
                    o.Cells.Add(new JsonObject { ["warehouseId"] = "main", ["code"] = code, ["type"] = "storage", ["routeOrder"] = route });
                o.Suppliers.Add(new JsonObject { ["id"] = "sup-1", ["name"] = "Dairy Farm", ["channel"] = "email", ["auto"] = false });
            }
            return o;
        }

        static bool Authorized(HttpRequest req) => req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal);
        static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
        static string CallerSub(HttpRequest req)
        {
            try { return (string?)PosServiceEndpoints.ClaimsOf(req.Headers.Authorization.ToString()["Bearer ".Length..])?["sub"] ?? ""; }
            catch (InvalidOperationException) { return ""; }
        }
        // One reply per Idempotency-Key: a retried command that went through gets the first answer and
        // does nothing again; a refused one did nothing, so its retry is judged afresh.
        async Task<IResult> KeyedAsync(HttpRequest req, Func<Owner, JsonObject, string, (int Status, JsonObject Body)> run)
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await BodyAsync(req) is not { } b) return Error(400, "invalid_json");
            var key = req.Headers["Idempotency-Key"].ToString();
            lock (gate)
            {
                if (key.Length == 0 || !keyed.TryGetValue(key, out var reply))
                    reply = run(OwnerOf((string?)b["userId"] ?? ""), b, CallerSub(req));
                if (key.Length > 0 && reply.Status == 200) keyed[key] = reply;
                return Results.Json(reply.Body.DeepClone(), statusCode: reply.Status);
            }
        }
        static (int, JsonObject) Fail(int status, string code, params (string Key, JsonNode? Value)[] extra)
        {
            var o = new JsonObject { ["error"] = code };
            foreach (var (k, v) in extra) o[k] = v;
            return (status, o);
        }
        static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        static JsonArray Array(IEnumerable<JsonNode> items) => new(items.Select(i => (JsonNode?)i.DeepClone()).ToArray());
        static async Task<JsonObject?> BodyAsync(HttpRequest req)
        {
            try { return await JsonNode.ParseAsync(req.Body) as JsonObject; } catch (System.Text.Json.JsonException) { return null; }
        }

        // The terminal's settings for a warehouse: storage cells are in use where the warehouse has any.
        JsonObject SettingsOf(Owner o, string wh) => new()
        {
            ["cells"] = new JsonObject { ["enabled"] = o.Cells.Any(c => (string?)c["warehouseId"] == wh) },
        };

        // Every operation the stand-in serves, by the warehouse: Russian-only ones in an RU warehouse,
        // the cell operations where cells are in use; VETIS has no link here.
        JsonObject OperationsOf(Owner o, JsonObject warehouse)
        {
            var ru = string.Equals((string?)warehouse["country"], "RU", StringComparison.OrdinalIgnoreCase);
            var cells = (bool)SettingsOf(o, (string?)warehouse["id"] ?? "")["cells"]!["enabled"]!;
            var ops = new JsonObject();
            foreach (var op in Operations)
            {
                string? reason = op == "vetis" ? "operation_disabled"
                    : RuOnly.Contains(op) && !ru ? "ru_only"
                    : op is "putaway" or "relocation" && !cells ? "cells_disabled" : null;
                ops[op] = reason is null ? new JsonObject { ["enabled"] = true } : new JsonObject { ["enabled"] = false, ["reason"] = reason };
            }
            return ops;
        }

        JsonObject Summary(Session s) => new()
        {
            ["id"] = s.Id, ["warehouseId"] = s.WarehouseId, ["kind"] = s.Kind, ["status"] = s.Status, ["rev"] = s.Rev,
            ["createdBy"] = new JsonObject { ["sub"] = s.CreatedBy }, ["linesCount"] = s.Lines.Count,
            ["basis"] = s.Open["basis"]?.DeepClone(), ["blind"] = s.Open["blind"]?.DeepClone(), ["countRule"] = s.Open["countRule"]?.DeepClone(),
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
                    ["operations"] = OperationsOf(o, warehouse),
                    ["settings"] = SettingsOf(o, wh),
                    ["lots"] = new JsonArray(o.Lots.Where(l => l.Key.Wh == wh && l.Value > 1e-9).Select(l => (JsonNode)new JsonObject
                    {
                        ["id"] = $"{l.Key.Product}:{l.Key.Lot}:{l.Key.Expiry}", ["productId"] = l.Key.Product, ["lotCode"] = l.Key.Lot,
                        ["expiryDate"] = l.Key.Expiry, ["qty"] = l.Value, ["unit"] = (string?)o.Products.GetValueOrDefault(l.Key.Product)?["unit"], ["state"] = "active",
                    }).ToArray()),
                    ["cells"] = new JsonObject
                    {
                        ["cells"] = Array(o.Cells.Where(c => (string?)c["warehouseId"] == wh)), ["zones"] = new JsonArray(),
                        ["stock"] = new JsonArray(o.Placed.Where(x => x.Key.Wh == wh && Math.Abs(x.Value) > 1e-9)
                            .Select(x => (JsonNode)new JsonObject { ["productId"] = x.Key.Product, ["code"] = x.Key.Cell, ["qty"] = x.Value }).ToArray()),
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
                    return Results.Json(new JsonObject
                    {
                        ["error"] = "barcode_taken", ["product"] = new JsonObject { ["id"] = (string?)taken["id"], ["name"] = (string?)taken["name"] },
                    }, statusCode: 409);
                var id = "p-" + (o.Products.Count + 1).ToString(CultureInfo.InvariantCulture);
                var product = new JsonObject
                {
                    ["id"] = id, ["b"] = 0, ["name"] = name, ["unit"] = (string?)b["unit"] ?? "pcs",
                    ["barcodes"] = code is null ? new JsonArray() : new JsonArray(code), ["price"] = (double?)b["price"],
                };
                if ((bool?)b["photo"] == true && photoOps.GetValueOrDefault((string?)b["opId"] ?? "") is { } photo && uploads.GetValueOrDefault(photo) is not null)
                    product["photoKey"] = photo;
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
                    ? Results.Json(new JsonObject { ["session"] = Full(s), ["can"] = new JsonObject
                        {
                            ["post"] = s.Status is "open" or "submitted", ["reopen"] = s.Status == "submitted",
                            ["cancel"] = s.Status is "open" or "submitted",
                        } })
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
                var reply = Command(OwnerOf((string?)b["userId"] ?? ""), action, b, CallerSub(req));
                if (reply is null) return Error(404, "tsd_route_unknown");
                if (key.Length > 0) replies[key] = reply;
                return Results.Json(reply);
            }
        });

        JsonObject Full(Session s)
        {
            var o = Summary(s);
            o["lines"] = Array(s.Lines);
            o["counts"] = Array(s.Counts);
            o["resolutions"] = new JsonArray(s.Resolutions.Select(r => (JsonNode?)(r.Value is null
                ? new JsonObject { ["unknownCode"] = r.Key, ["discarded"] = true }
                : new JsonObject { ["unknownCode"] = r.Key, ["productId"] = r.Value })).ToArray());
            if (s.Open["plan"] is JsonArray plan) o["plan"] = plan.DeepClone();
            if (s.Posted is not null) o["posted"] = s.Posted.DeepClone();
            return o;
        }

        JsonObject? Command(Owner o, string action, JsonObject b, string caller)
        {
            var sid = (string?)b["sessionId"] ?? "";
            if (action == "open")
            {
                if (!o.Sessions.ContainsKey(sid))
                    o.Sessions[sid] = new Session
                    {
                        Id = sid, WarehouseId = (string?)b["warehouseId"] ?? "", Kind = (string?)b["kind"] ?? "",
                        CreatedBy = caller.Length > 0 ? caller : (string?)b["userId"] ?? "", Open = (JsonObject)b.DeepClone(), CreatedAt = Now(),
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
                case "count":
                    if (closed) return Rejected(s, "closed");
                    foreach (var c in (b["counts"] as JsonArray ?? []).OfType<JsonObject>())
                        if (!s.Counts.Any(x => (string?)x["countOpId"] == (string?)c["countOpId"])) s.Counts.Add((JsonObject)c.DeepClone());
                    break;
                case "resolve":
                    if (closed) return Rejected(s, "closed");
                    foreach (var r in (b["resolutions"] as JsonArray ?? []).OfType<JsonObject>())
                        if ((string?)r["unknownCode"] is { } uc)
                            s.Resolutions[uc] = (bool?)r["discarded"] == true ? null : (string?)r["productId"];
                    break;
                case "reopen":
                    if (s.Status != "submitted") return Rejected(s, "invalid_transition");
                    s.Status = "open";
                    break;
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
                    // An unknown code counts until it is resolved or its lines net out (an undone scan).
                    if (s.Lines.Where(l => (string?)l["unknownCode"] is { } uc && !s.Resolutions.ContainsKey(uc))
                            .GroupBy(l => (string?)l["unknownCode"]).Any(g => Math.Abs(g.Sum(l => (double?)l["qtyDelta"] ?? 0)) > 1e-9))
                        return Rejected(s, "unknown_codes_unresolved");
                    if ((string?)b["baseVersion"] is { } bv && bv != s.Rev.ToString(CultureInfo.InvariantCulture)) return Conflict(s, "stale_base");
                    if (s.Kind == "stocktake") PostCount(o, s);
                    else if (s.Kind == "repricing") PostPrices(o, s);
                    else if (s.Kind.StartsWith("marking-", StringComparison.Ordinal)) PostMarking(o, s);
                    else
                        // A line of an unknown code counts under the product it was resolved to; a discarded one counts nothing.
                        foreach (var (l, pid) in s.Lines.Select(l => (l, Pid: (string?)l["productId"] ?? s.Resolutions.GetValueOrDefault((string?)l["unknownCode"] ?? "")))
                                     .Where(x => x.Pid is not null).Select(x => (x.l, x.Pid!)))
                        {
                            var qty = Sign.GetValueOrDefault(s.Kind) * ((double?)l["qtyDelta"] ?? 0);
                            o.Stock[(s.WarehouseId, pid)] = o.Stock.GetValueOrDefault((s.WarehouseId, pid)) + qty;
                            if ((string?)l["cell"] is { } cell)
                                o.Placed[(s.WarehouseId, pid, cell)] = o.Placed.GetValueOrDefault((s.WarehouseId, pid, cell)) + qty;
                            if (l["batch"] is JsonObject batch)
                            {
                                var lot = (s.WarehouseId, pid, (string?)batch["lot"], (string?)batch["expiry"]);
                                o.Lots[lot] = o.Lots.GetValueOrDefault(lot) + qty;
                            }
                            // Received marking codes enter circulation at this owner.
                            if (s.Kind == "receipt")
                                foreach (var code in (l["codes"] as JsonArray ?? []).Select(c => (string?)c).OfType<string>())
                                    o.Codes[code] = new JsonObject { ["cis"] = code, ["status"] = "in_stock", ["productId"] = pid };
                        }
                    if (s.Kind == "transfer-out") PostUpd(o, s);
                    s.Status = "posted";
                    s.PostedAt = Now();
                    o.Rev++;
                    break;
                default:
                    return null;
            }
            // The revision is the content's (lines, counts, resolutions) that a post is based on; a
            // change of status leaves it.
            if (action is "count" or "resolve") s.Rev++;
            return new JsonObject { ["state"] = "applied", ["session"] = Summary(s) };
        }

        // ---- price check and catalog ----------------------------------------------------------

        tsd.MapPost("/lookup", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await BodyAsync(req) is not { } b) return Error(400, "invalid_json");
            var code = (string?)b["code"] ?? "";
            lock (gate)
            {
                var o = OwnerOf((string?)b["userId"] ?? "");
                var matches = o.Products.Values.Where(p => p["barcodes"]!.AsArray().Any(c => (string?)c == code))
                    .Select(p => (JsonNode)new JsonObject
                    {
                        ["product"] = p.DeepClone(),
                        ["stock"] = new JsonArray(o.Warehouses.Select(w => (JsonNode)new JsonObject
                        {
                            ["whId"] = (string?)w["id"], ["name"] = (string?)w["name"], ["current"] = (string?)w["id"] == (string?)b["wh"],
                            ["qty"] = o.Stock.GetValueOrDefault(((string?)w["id"] ?? "", (string)p["id"]!)), ["price"] = (double?)p["price"],
                        }).ToArray()),
                    }).ToArray();
                return Results.Json(new JsonObject
                {
                    ["found"] = matches.Length > 0, ["parsed"] = new JsonObject { ["class"] = "product" }, ["matches"] = new JsonArray(matches),
                });
            }
        });

        tsd.MapPost("/catalog/attach", (HttpRequest req) => KeyedAsync(req, (o, b, _) =>
        {
            if (!o.Products.TryGetValue((string?)b["productId"] ?? "", out var product)) return Fail(404, "not_found");
            if ((string?)b["code"] is not { Length: > 0 } code) return Fail(400, "validation");
            if (o.Products.Values.FirstOrDefault(p => p["barcodes"]!.AsArray().Any(c => (string?)c == code)) is { } taken && taken != product)
                return Fail(409, "barcode_taken", ("product", new JsonObject { ["id"] = (string?)taken["id"], ["name"] = (string?)taken["name"] }));
            if (!product["barcodes"]!.AsArray().Any(c => (string?)c == code)) product["barcodes"]!.AsArray().Add(code);
            o.Rev++;
            return (200, new JsonObject { ["product"] = product.DeepClone() });
        }));

        // ---- photos ---------------------------------------------------------------------------

        // A signed upload URL on this stand-in: the photo's key, for one PUT without a bearer.
        (string Url, string Key) Lease(HttpRequest req)
        {
            var key = "photo-" + Guid.NewGuid().ToString("N");
            uploads[key] = null;
            return ($"{req.Scheme}://{req.Host}/admin/tsd/upload/{key}", key);
        }

        tsd.MapPut("/upload/{key}", async (string key, HttpRequest req) =>
        {
            using var bytes = new MemoryStream();
            await req.Body.CopyToAsync(bytes);
            lock (gate)
            {
                if (!uploads.ContainsKey(key)) return Error(404, "not_found");
                uploads[key] = bytes.ToArray();
                return Results.Ok();
            }
        });

        tsd.MapPost("/catalog/photo", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await BodyAsync(req) is not { } b || (string?)b["opId"] is not { Length: > 0 } opId) return Error(400, "validation");
            lock (gate)
            {
                var (url, key) = Lease(req);
                photoOps[opId] = key;
                return Results.Json(new JsonObject { ["url"] = url });
            }
        });

        tsd.MapPost("/sessions/photo", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
            {
                if (!OwnerOf((string?)b?["userId"] ?? "").Sessions.TryGetValue((string?)b?["sessionId"] ?? "", out var s)) return Error(404, "session_not_found");
                if (s.Status is "posted" or "cancelled") return Error(409, "closed");
                var (url, key) = Lease(req);
                return Results.Json(new JsonObject { ["url"] = url, ["photoKey"] = key });
            }
        });

        // ---- receiving ------------------------------------------------------------------------

        // What the posted receipts on an order's basis brought in, by product: a receipt on several
        // orders fills them in the basis's order, the rest going to the first.
        Dictionary<(string Po, string Product), double> Received(Owner o)
        {
            var got = new Dictionary<(string, string), double>();
            foreach (var s in o.Sessions.Values.Where(s => s.Kind == "receipt" && s.Status == "posted" && (string?)s.Open["basis"]?["type"] == "purchase-order"))
            {
                var ids = (s.Open["basis"]!["extraPurchaseOrderIds"] as JsonArray ?? []).Select(x => (string?)x).Prepend((string?)s.Open["basis"]!["purchaseOrderId"])
                    .OfType<string>().ToList();
                foreach (var g in s.Lines.GroupBy(l => (string?)l["productId"] ?? s.Resolutions.GetValueOrDefault((string?)l["unknownCode"] ?? "")).Where(g => g.Key is not null))
                {
                    var left = g.Sum(l => (double?)l["qtyDelta"] ?? 0);
                    foreach (var id in ids)
                    {
                        var ordered = o.Orders.FirstOrDefault(x => (string?)x["id"] == id)?["lines"]?.AsArray().OfType<JsonObject>()
                            .Where(l => (string?)l["productId"] == g.Key).Sum(l => (double?)l["qty"] ?? 0) ?? 0;
                        var take = id == ids[^1] ? left : Math.Min(left, Math.Max(0, ordered - got.GetValueOrDefault((id, g.Key!))));
                        got[(id, g.Key!)] = got.GetValueOrDefault((id, g.Key!)) + take;
                        left -= take;
                    }
                }
            }
            return got;
        }

        tsd.MapPost("/receiving/bases", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
            {
                var o = OwnerOf((string?)b?["userId"] ?? "");
                var received = Received(o);
                var orders = new JsonArray();
                foreach (var po in o.Orders.Where(x => (string?)x["status"] == "sent" && (string?)x["warehouseId"] == (string?)b?["warehouseId"]))
                {
                    var id = (string)po["id"]!;
                    var lines = po["lines"]!.AsArray().OfType<JsonObject>().Select(l =>
                    {
                        var pid = (string?)l["productId"] ?? "";
                        var ordered = (double?)l["qty"] ?? 0;
                        var got = received.GetValueOrDefault((id, pid));
                        return new JsonObject
                        {
                            ["productId"] = pid, ["name"] = (string?)o.Products.GetValueOrDefault(pid)?["name"] ?? pid,
                            ["ordered"] = ordered, ["received"] = got, ["left"] = Math.Max(0, ordered - got),
                        };
                    }).ToList();
                    // A fully received order is no longer a basis.
                    if (lines.All(l => (double)l["left"]! <= 1e-9)) continue;
                    orders.Add(new JsonObject
                    {
                        ["id"] = id, ["supplierId"] = (string?)po["supplierId"], ["status"] = "sent", ["createdAt"] = (string?)po["createdAt"],
                        ["supplierName"] = (string?)o.Suppliers.FirstOrDefault(x => (string?)x["id"] == (string?)po["supplierId"])?["name"] ?? "",
                        ["lines"] = new JsonArray(lines.ToArray<JsonNode>()), ["linesTotal"] = lines.Count, ["linesLeft"] = lines.Count(l => (double)l["left"]! > 1e-9),
                    });
                }
                return Results.Json(new JsonObject { ["purchaseOrders"] = orders, ["invoicePhoto"] = new JsonObject { ["available"] = true } });
            }
        });

        // Invoice photos: a lease per photo, then the recognition over all of them. No OCR here: a
        // photo is read as the text it carries, one "name qty [unit]" a line, matched by name
        // against the catalog.
        tsd.MapPost("/receiving/invoice", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await BodyAsync(req) is not { } b || (string?)b["recognitionId"] is not { Length: > 0 } rid) return Error(400, "validation");
            lock (gate)
            {
                var o = OwnerOf((string?)b["userId"] ?? "");
                switch ((string?)b["mode"])
                {
                    case "upload":
                        var (url, key) = Lease(req);
                        return Results.Json(new JsonObject { ["url"] = url, ["photoKey"] = key });
                    case "start":
                        var photos = (b["photoKeys"] as JsonArray ?? []).Select(k => uploads.GetValueOrDefault((string?)k ?? "")).ToList();
                        o.Recognitions[rid] = photos.Count == 0 || photos.Any(p => p is null)
                            ? new JsonObject { ["state"] = "failed", ["error"] = "photo_missing" }
                            : new JsonObject { ["state"] = "done", ["result"] = Recognize(o, photos.SelectMany(p => System.Text.Encoding.UTF8.GetString(p!).Split('\n'))) };
                        return Results.Json(new JsonObject { ["ok"] = true });
                    case "get":
                        return o.Recognitions.TryGetValue(rid, out var r) ? Results.Json(r.DeepClone()) : Error(404, "not_found");
                    default:
                        return Error(400, "validation");
                }
            }
        });

        // The discrepancy act of a receipt: what its plan or orders expected against what came in, as a PDF.
        tsd.MapPost("/sessions/act", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
            {
                var o = OwnerOf((string?)b?["userId"] ?? "");
                if (!o.Sessions.TryGetValue((string?)b?["sessionId"] ?? "", out var s)) return Error(404, "session_not_found");
                var basis = s.Open["basis"];
                var plan = (s.Open["plan"] as JsonArray ?? [])
                    .Concat(o.Orders.Where(x => (string?)x["id"] == (string?)basis?["purchaseOrderId"]
                        || (basis?["extraPurchaseOrderIds"] as JsonArray ?? []).Any(e => (string?)e == (string?)x["id"])).SelectMany(x => x["lines"]!.AsArray()))
                    .OfType<JsonObject>().GroupBy(l => (string?)l["productId"] ?? "").ToDictionary(g => g.Key, g => g.Sum(l => (double?)l["qty"] ?? 0));
                if (plan.Count == 0) return Error(409, "act_no_plan");
                var got = s.Lines.GroupBy(l => (string?)l["productId"] ?? s.Resolutions.GetValueOrDefault((string?)l["unknownCode"] ?? "") ?? "?" + (string?)l["unknownCode"])
                    .ToDictionary(g => g.Key, g => g.Sum(l => (double?)l["qtyDelta"] ?? 0));
                var rows = plan.Keys.Union(got.Keys).Select(pid => (pid, Plan: plan.GetValueOrDefault(pid), Got: got.GetValueOrDefault(pid)))
                    .Where(r => Math.Abs(r.Plan - r.Got) > 1e-9)
                    .Select(r => $"{(string?)o.Products.GetValueOrDefault(r.pid)?["name"] ?? r.pid}: {r.Plan.ToString(CultureInfo.InvariantCulture)} / {r.Got.ToString(CultureInfo.InvariantCulture)}");
                return Results.Json(new JsonObject
                {
                    ["fileName"] = "act-" + s.Id + ".pdf",
                    ["pdfBase64"] = Convert.ToBase64String(Pdf(rows.Prepend("Act " + s.Id).ToList())),
                });
            }
        });

        // ---- moves ----------------------------------------------------------------------------

        // Transfers posted out to this warehouse, each with the transfer-in session receiving it.
        tsd.MapPost("/moves/incoming", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            var wh = (string?)b?["warehouseId"];
            lock (gate)
            {
                var o = OwnerOf((string?)b?["userId"] ?? "");
                return Results.Json(new JsonObject
                {
                    ["transfers"] = new JsonArray(o.Sessions.Values
                        .Where(s => s.Kind == "transfer-out" && s.Status == "posted" && (string?)s.Open["counterpartWarehouseId"] == wh)
                        .Select(s =>
                        {
                            var rcv = o.Sessions.Values.Where(r => r.Kind == "transfer-in" && r.Status != "cancelled" && (string?)r.Open["basis"]?["transferId"] == s.Id)
                                .OrderBy(r => r.Status == "posted").LastOrDefault();
                            return (JsonNode)new JsonObject
                            {
                                ["sessionId"] = s.Id, ["transferId"] = s.Id, ["fromWarehouseId"] = s.WarehouseId, ["toWarehouseId"] = wh,
                                ["createdAt"] = s.CreatedAt, ["postedAt"] = s.PostedAt, ["lines"] = NetLines(s),
                                ["received"] = rcv is null ? null : new JsonObject { ["sessionId"] = rcv.Id, ["status"] = rcv.Status },
                            };
                        }).ToArray()),
                });
            }
        });

        // What may go back to a supplier: the suppliers, and the posted receipts on their orders.
        tsd.MapPost("/moves/return-bases", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
            {
                var o = OwnerOf((string?)b?["userId"] ?? "");
                var receipts = o.Sessions.Values
                    .Where(s => s.Kind == "receipt" && s.Status == "posted" && s.WarehouseId == (string?)b?["warehouseId"])
                    .Select(s => (s, Po: o.Orders.FirstOrDefault(x => (string?)x["id"] == (string?)s.Open["basis"]?["purchaseOrderId"])))
                    .Where(x => x.Po is not null)
                    .Select(x => (JsonNode)new JsonObject
                    {
                        ["purchaseOrderId"] = (string?)x.Po!["id"], ["number"] = (string?)x.Po["orderNo"], ["supplierId"] = (string?)x.Po["supplierId"],
                        ["receivedAt"] = x.s.PostedAt, ["lines"] = NetLines(x.s),
                    });
                return Results.Json(new JsonObject { ["suppliers"] = Array(o.Suppliers), ["receipts"] = new JsonArray(receipts.ToArray()) });
            }
        });

        // ---- purchase orders ------------------------------------------------------------------

        tsd.MapPost("/po/bases", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate) return Results.Json(new JsonObject { ["suppliers"] = Array(OwnerOf((string?)b?["userId"] ?? "").Suppliers) });
        });

        tsd.MapPost("/po/send", (HttpRequest req) => KeyedAsync(req, (o, b, _) =>
        {
            if (o.Suppliers.FirstOrDefault(x => (string?)x["id"] == (string?)b["supplierId"]) is not { } supplier) return Fail(404, "not_found", ("field", "supplierId"));
            var lines = (b["lines"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            if (lines.Count == 0 || lines.Any(l => !o.Products.ContainsKey((string?)l["productId"] ?? "") || !((double?)l["qty"] > 0)))
                return Fail(400, "validation", ("field", "lines"));
            var send = (bool?)b["send"] == true;
            var order = new JsonObject
            {
                ["id"] = "po-" + (o.Orders.Count + 1).ToString(CultureInfo.InvariantCulture),
                ["orderNo"] = "PO-" + (o.Orders.Count + 1).ToString("D4", CultureInfo.InvariantCulture),
                ["status"] = send ? "sent" : "draft", ["warehouseId"] = (string?)b["warehouseId"], ["supplierId"] = (string?)supplier["id"],
                ["lines"] = Array(lines), ["note"] = (string?)b["note"], ["createdAt"] = Now(),
            };
            o.Orders.Add(order);
            var emailed = send && (string?)supplier["channel"] == "email";
            return (200, new JsonObject { ["order"] = order.DeepClone(), ["emailed"] = emailed, ["reason"] = send && !emailed ? "no_channel" : null });
        }));

        // ---- cutting --------------------------------------------------------------------------

        tsd.MapPost("/cut/bases", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
            {
                var o = OwnerOf((string?)b?["userId"] ?? "");
                var products = new JsonObject();
                foreach (var p in o.Products.Values) products[(string)p["id"]!] = new JsonObject { ["name"] = (string?)p["name"], ["unit"] = (string?)p["unit"] };
                return Results.Json(new JsonObject { ["warehouseId"] = (string?)b?["warehouseId"], ["templates"] = new JsonArray(), ["products"] = products });
            }
        });

        tsd.MapPost("/cut/post", (HttpRequest req) => KeyedAsync(req, (o, b, _) =>
        {
            var wh = (string?)b["warehouseId"] ?? "";
            var input = (string?)b["inputProductId"] ?? "";
            var inputQty = (double?)b["inputQty"] ?? 0;
            var outputs = (b["outputs"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            foreach (var pid in outputs.Select(x => (string?)x["productId"] ?? "").Prepend(input))
                if (!o.Products.ContainsKey(pid)) return Fail(404, "not_found", ("productId", pid));
            if (!(inputQty > 0) || outputs.Count == 0 || outputs.Any(x => !((double?)x["qty"] > 0))) return Fail(400, "validation", ("reason", "bad_qty"));
            // Shares by the priced value when any output carries one, else by the output weight.
            var priced = outputs.Any(x => x["costSharePct"] is not null);
            var basis = outputs.Sum(x => (double?)x["qty"] ?? 0);
            var shares = new JsonObject();
            foreach (var x in outputs)
                shares[(string)x["productId"]!] = Math.Round(priced ? (double?)x["costSharePct"] ?? 0 : ((double?)x["qty"] ?? 0) / basis * 100, 2);
            if (Math.Abs(shares.Sum(x => (double)x.Value!) - 100) > 0.01) return Fail(400, "validation", ("reason", "shares_not_100"));
            o.Stock[(wh, input)] = o.Stock.GetValueOrDefault((wh, input)) - inputQty;
            foreach (var x in outputs)
                o.Stock[(wh, (string)x["productId"]!)] = o.Stock.GetValueOrDefault((wh, (string)x["productId"]!)) + ((double?)x["qty"] ?? 0);
            o.Rev++;
            var id = "cut-" + (++o.Cuttings).ToString(CultureInfo.InvariantCulture);
            return (200, new JsonObject
            {
                ["cuttingId"] = id, ["docIds"] = new JsonArray(id + "-writeoff", id + "-receipt"), ["shares"] = shares,
                ["consumed"] = new JsonObject { [input] = inputQty },
            });
        }));

        // ---- tasks ----------------------------------------------------------------------------

        JsonObject TaskView(JsonObject t, string caller)
        {
            var v = (JsonObject)t.DeepClone();
            var to = t["assignee"] as JsonObject;
            v["forMe"] = (string?)to?["type"] == "warehouse-all" || (string?)to?["sub"] == caller;
            return v;
        }

        tsd.MapPost("/tasks/list", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            var caller = CallerSub(req);
            lock (gate)
            {
                var tasks = OwnerOf((string?)b?["userId"] ?? "").Tasks.Values
                    .Where(t => (string?)t["warehouseId"] == (string?)b?["warehouseId"] && (string?)t["status"] is not ("done" or "cancelled"))
                    .Select(t => TaskView(t, caller))
                    .Where(t => (bool?)b?["mine"] != true || (bool?)t["forMe"] == true || (string?)t["takenBy"]?["sub"] == caller);
                return Results.Json(new JsonObject { ["ok"] = true, ["tasks"] = Array(tasks), ["canAssign"] = false });
            }
        });

        tsd.MapPost("/tasks/{action}", (string action, HttpRequest req) => KeyedAsync(req, (o, b, caller) =>
        {
            var id = (string?)b["taskId"] ?? "";
            if (action == "create")
            {
                if (!o.Tasks.ContainsKey(id))
                {
                    var t = (JsonObject)b.DeepClone();
                    t.Remove("userId");
                    t.Remove("taskId");
                    t["id"] = id;
                    t["status"] = "new";
                    t["createdBy"] = new JsonObject { ["sub"] = caller };
                    t["createdAt"] = Now();
                    t["rev"] = 1L;
                    o.Tasks[id] = t;
                }
                return (200, new JsonObject { ["task"] = TaskView(o.Tasks[id], caller) });
            }
            if (!o.Tasks.TryGetValue(id, out var task)) return Fail(404, "not_found");
            var status = (string?)task["status"];
            var mine = (string?)task["takenBy"]?["sub"] == caller;
            string? sessionId = null;
            switch (action)
            {
                case "take":
                    if (status != "new") return Fail(409, mine ? "invalid_transition" : "task_taken");
                    task["status"] = "taken";
                    task["takenBy"] = new JsonObject { ["sub"] = caller };
                    // Taking with a session id opens the task's own working session of its kind.
                    if ((string?)b["sessionId"] is { Length: > 0 } sid)
                    {
                        if (!o.Sessions.ContainsKey(sid))
                            o.Sessions[sid] = new Session
                            {
                                Id = sid, WarehouseId = (string?)task["warehouseId"] ?? "", CreatedBy = caller,
                                Kind = (string?)task["kind"] is "recount" ? "stocktake" : (string?)task["kind"] ?? "",
                                Open = new JsonObject { ["basis"] = new JsonObject { ["type"] = "task", ["taskId"] = id } },
                            };
                        task["sessionId"] = sessionId = sid;
                    }
                    break;
                case "release":
                    if (status != "taken" || !mine) return Fail(409, "invalid_transition");
                    task["status"] = "new";
                    task.Remove("takenBy");
                    break;
                case "done":
                    if (status != "taken" || !mine) return Fail(409, "invalid_transition");
                    task["status"] = "done";
                    break;
                default:
                    return Fail(404, "tsd_route_unknown");
            }
            task["rev"] = ((long?)task["rev"] ?? 0) + 1;
            return (200, new JsonObject { ["task"] = TaskView(task, caller), ["sessionId"] = sessionId });
        }));

        // ---- cells ----------------------------------------------------------------------------

        tsd.MapPost("/cells/get", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            var wh = (string?)b?["warehouseId"] ?? "";
            lock (gate)
            {
                var o = OwnerOf((string?)b?["userId"] ?? "");
                var products = new JsonObject();
                foreach (var g in o.Placed.Where(x => x.Key.Wh == wh && Math.Abs(x.Value) > 1e-9).GroupBy(x => x.Key.Product))
                    products[g.Key] = new JsonArray(g.Select(x => (JsonNode)new JsonObject { ["code"] = x.Key.Cell, ["qty"] = x.Value }).ToArray());
                var unplaced = new JsonObject();
                foreach (var (key, qty) in o.Stock.Where(x => x.Key.Wh == wh))
                {
                    var free = qty - o.Placed.Where(x => x.Key.Wh == wh && x.Key.Product == key.Product).Sum(x => x.Value);
                    if (free > 1e-9) unplaced[key.Product] = free;
                }
                return Results.Json(new JsonObject
                {
                    ["doc"] = new JsonObject { ["cells"] = Array(o.Cells.Where(c => (string?)c["warehouseId"] == wh)), ["zones"] = new JsonArray() },
                    ["products"] = products, ["unplaced"] = unplaced,
                });
            }
        });

        // Where goods lie: what one cell holds, or the cells of one product with what is not placed.
        tsd.MapPost("/cells/where", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            var wh = (string?)b?["warehouseId"] ?? "";
            lock (gate)
            {
                var o = OwnerOf((string?)b?["userId"] ?? "");
                var placed = o.Placed.Where(x => x.Key.Wh == wh && Math.Abs(x.Value) > 1e-9).ToList();
                if ((string?)b?["cell"] is { } cell)
                    return Results.Json(new JsonObject
                    {
                        ["items"] = new JsonArray(placed.Where(x => x.Key.Cell == cell)
                            .Select(x => (JsonNode)new JsonObject { ["productId"] = x.Key.Product, ["qty"] = x.Value }).ToArray()),
                    });
                var pid = (string?)b?["productId"] ?? "";
                var stock = o.Stock.GetValueOrDefault((wh, pid));
                var cells = placed.Where(x => x.Key.Product == pid).ToList();
                return Results.Json(new JsonObject
                {
                    ["products"] = new JsonObject
                    {
                        [pid] = new JsonObject
                        {
                            ["cells"] = new JsonArray(cells.Select(x => (JsonNode)new JsonObject { ["code"] = x.Key.Cell, ["qty"] = x.Value }).ToArray()),
                            ["unplaced"] = Math.Max(0, stock - cells.Sum(x => x.Value)), ["stock"] = stock,
                        },
                    },
                });
            }
        });

        // ---- picking --------------------------------------------------------------------------

        tsd.MapPost("/pick/list", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["pickLists"] = Array(OwnerOf((string?)b?["userId"] ?? "").PickLists.Values
                        .Where(l => (string?)l["warehouseId"] == (string?)b?["warehouseId"] && (string?)l["status"] is not ("handed_over" or "cancelled"))),
                });
        });

        tsd.MapPost("/pick/get", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
                return OwnerOf((string?)b?["userId"] ?? "").PickLists.TryGetValue((string?)b?["pickListId"] ?? "", out var l)
                    ? Results.Json(new JsonObject { ["pickList"] = l.DeepClone(), ["canManage"] = false })
                    : Error(404, "not_found");
        });

        tsd.MapPost("/pick/{action}", (string action, HttpRequest req) => KeyedAsync(req, (o, b, caller) =>
        {
            var id = (string?)b["pickListId"] ?? "";
            if (action == "create")
            {
                if (!o.PickLists.ContainsKey(id))
                    o.PickLists[id] = new JsonObject
                    {
                        ["id"] = id, ["warehouseId"] = (string?)b["warehouseId"], ["status"] = "new", ["orders"] = b["orders"]?.DeepClone() ?? new JsonArray(),
                        ["lines"] = b["lines"]?.DeepClone() ?? new JsonArray(), ["pickers"] = new JsonArray(), ["events"] = new JsonArray(),
                        ["places"] = new JsonArray(), ["rev"] = 1L, ["createdAt"] = Now(),
                    };
                return (200, new JsonObject { ["pickList"] = o.PickLists[id].DeepClone() });
            }
            if (!o.PickLists.TryGetValue(id, out var list)) return Fail(404, "not_found");
            var final = (string?)list["status"] is "handed_over" or "cancelled";
            var lines = list["lines"]!.AsArray().OfType<JsonObject>().ToDictionary(l => (string)l["lineId"]!);
            var events = list["events"]!.AsArray();
            var results = new JsonArray();
            void Add(JsonObject e)
            {
                var code = final ? "closed" : !lines.ContainsKey((string?)e["lineId"] ?? "") ? "not_found" : null;
                if (code is null && !events.OfType<JsonObject>().Any(x => (string?)x["eventOpId"] == (string?)e["eventOpId"]))
                {
                    var ev = (JsonObject)e.DeepClone();
                    ev["by"] = new JsonObject { ["sub"] = caller };
                    events.Add(ev);
                }
                results.Add(new JsonObject { ["eventOpId"] = (string?)e["eventOpId"], ["state"] = code is null ? "applied" : "rejected", ["code"] = code });
            }
            switch (action)
            {
                case "take":
                    if (final) return Fail(409, "invalid_transition");
                    if (!list["pickers"]!.AsArray().Any(p => (string?)p == caller)) list["pickers"]!.AsArray().Add(caller);
                    if ((string?)list["status"] == "new") list["status"] = "picking";
                    break;
                case "event":
                    foreach (var e in (b["events"] as JsonArray ?? []).OfType<JsonObject>()) Add(e);
                    break;
                case "resolve":
                    foreach (var d in (b["decisions"] as JsonArray ?? []).OfType<JsonObject>())
                        Add(new JsonObject
                        {
                            ["eventOpId"] = (string?)d["eventOpId"], ["kind"] = "resolve", ["lineId"] = (string?)d["lineId"], ["qtyDelta"] = 0d,
                            ["decision"] = (string?)d["decision"], ["substituteProductId"] = (string?)d["substituteProductId"], ["at"] = Now(),
                        });
                    break;
                case "handover":
                    if (final) return Fail(409, "invalid_transition");
                    // Every line is covered, or its short was decided on.
                    var evs = events.OfType<JsonObject>().ToList();
                    double Sum(string line, params string[] kinds) => evs.Where(e => (string?)e["lineId"] == line && kinds.Contains((string?)e["kind"])).Sum(e => (double?)e["qtyDelta"] ?? 0);
                    foreach (var (lineId, line) in lines)
                    {
                        var covered = Sum(lineId, "pick", "substitute") - Sum(lineId, "unpick");
                        var decided = evs.Any(e => (string?)e["lineId"] == lineId && (string?)e["decision"] is "accept-short" or "cancel-line");
                        if (covered < ((double?)line["qty"] ?? 0) - 1e-9 && !decided) return Fail(409, "not_picked", ("lineId", lineId));
                    }
                    var wh = (string?)list["warehouseId"] ?? "";
                    foreach (var e in evs.Where(e => (string?)e["kind"] is "pick" or "unpick" or "substitute"))
                    {
                        var pid = (string?)e["substituteProductId"] ?? (string)lines[(string)e["lineId"]!]["productId"]!;
                        var qty = ((string?)e["kind"] == "unpick" ? -1 : 1) * ((double?)e["qtyDelta"] ?? 0);
                        o.Stock[(wh, pid)] = o.Stock.GetValueOrDefault((wh, pid)) - qty;
                    }
                    list["status"] = "handed_over";
                    o.Rev++;
                    break;
                default:
                    return Fail(404, "tsd_route_unknown");
            }
            list["rev"] = ((long?)list["rev"] ?? 0) + 1;
            list["updatedAt"] = Now();
            return (200, new JsonObject { ["results"] = results, ["pickList"] = list.DeepClone() });
        }));

        // ---- marking --------------------------------------------------------------------------

        tsd.MapPost("/marking/codes", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
            {
                var o = OwnerOf((string?)b?["userId"] ?? "");
                return Results.Json(new JsonObject
                {
                    ["codes"] = Array((b?["codes"] as JsonArray ?? []).Select(c => (string?)c).OfType<string>().Distinct()
                        .Select(c => o.Codes.GetValueOrDefault(c)).OfType<JsonObject>()),
                });
            }
        });

        tsd.MapPost("/marking/expand", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            var sscc = (string?)b?["sscc"] ?? "";
            lock (gate)
            {
                var codes = OwnerOf((string?)b?["userId"] ?? "").Codes.Values.Where(c => (string?)c["parent"] == sscc).ToList();
                return codes.Count == 0 ? Error(404, "aggregate_unknown")
                    : Results.Json(new JsonObject { ["sscc"] = sscc, ["status"] = "packed", ["codes"] = Array(codes) });
            }
        });

        // The UPDs addressed to a warehouse (kept when a transfer out with codes is posted): listed, or one read whole.
        tsd.MapPost("/marking/upds", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            var b = await BodyAsync(req);
            lock (gate)
            {
                var upds = OwnerOf((string?)b?["userId"] ?? "").Upds.Where(u => (string?)u["warehouseId"] == (string?)b?["warehouseId"]).ToList();
                if ((string?)b?["mode"] != "get")
                    return Results.Json(new JsonObject
                    {
                        ["upds"] = new JsonArray(upds.Select(u => (JsonNode)new JsonObject
                        {
                            ["updId"] = (string?)u["updId"], ["title"] = (string?)u["title"], ["createdAt"] = (string?)u["createdAt"],
                            ["codes"] = u["codes"]!.AsArray().Count,
                            ["boxes"] = u["codes"]!.AsArray().Select(c => (string?)c?["parent"]).OfType<string>().Distinct().Count(),
                        }).ToArray()),
                    });
                return upds.FirstOrDefault(u => (string?)u["updId"] == (string?)b?["updId"]) is { } upd
                    ? Results.Json(upd.DeepClone()) : Error(404, "not_found");
            }
        });

        JsonObject Rejected(Session s, string code) => new() { ["state"] = "rejected", ["code"] = code, ["session"] = Summary(s) };
        JsonObject Conflict(Session s, string code) => new() { ["state"] = "conflict", ["code"] = code, ["session"] = Summary(s) };

        return app;
    }

    /// <summary>A stocktake sets each counted slot (product, cell, zone) to the fold of its counts and
    /// lines in time order; a count over cells replaces what stood in those cells, a full count the stock.</summary>
    private static void PostCount(Owner o, Session s)
    {
        var lastRecount = (string?)s.Open["countRule"] == "last-recount";
        var byCells = (string?)s.Open["basis"]?["scope"] == "cells";
        var effects = s.Lines.Select(l => (Pid: (string?)l["productId"] ?? s.Resolutions.GetValueOrDefault((string?)l["unknownCode"] ?? ""),
                Cell: (string?)l["cell"] ?? "", Zone: (string?)l["zone"] ?? "", At: (string?)l["at"] ?? "", Set: (double?)null, Add: (double?)l["qtyDelta"]))
            .Concat(s.Counts.Select(c => (Pid: (string?)c["productId"], Cell: (string?)c["cell"] ?? "", Zone: (string?)c["zone"] ?? "",
                At: (string?)c["at"] ?? "", Set: (double?)c["countedQty"], Add: (double?)null)))
            .Where(e => e.Pid is not null)
            .OrderBy(e => e.At, StringComparer.Ordinal);
        var slots = new Dictionary<(string Pid, string Cell, string Zone), double>();
        foreach (var e in effects)
        {
            var key = (e.Pid!, e.Cell, lastRecount ? "" : e.Zone);
            slots[key] = e.Set ?? slots.GetValueOrDefault(key) + (e.Add ?? 0);
        }
        foreach (var g in slots.GroupBy(x => x.Key.Pid))
        {
            var at = (s.WarehouseId, g.Key);
            var cells = g.Where(x => x.Key.Cell.Length > 0).GroupBy(x => x.Key.Cell).ToDictionary(c => c.Key, c => c.Sum(x => x.Value));
            var before = byCells ? cells.Keys.Sum(c => o.Placed.GetValueOrDefault((s.WarehouseId, g.Key, c))) : o.Stock.GetValueOrDefault(at);
            o.Stock[at] = o.Stock.GetValueOrDefault(at) - before + g.Sum(x => x.Value);
            foreach (var (cell, qty) in cells) o.Placed[(s.WarehouseId, g.Key, cell)] = qty;
        }
    }

    /// <summary>A session's lines netted by product, as a plan of what it moved.</summary>
    private static JsonArray NetLines(Session s) => new(s.Lines.Where(l => l["productId"] is not null)
        .GroupBy(l => (string)l["productId"]!).Select(g => (productId: g.Key, qty: g.Sum(l => (double?)l["qtyDelta"] ?? 0)))
        .Where(x => x.qty > 1e-9).Select(x => (JsonNode)new JsonObject { ["productId"] = x.productId, ["qty"] = x.qty }).ToArray());

    /// <summary>Invoice lines read from text: "name qty [unit]", each matched by name against the
    /// catalog (one equal name: matched; several containing it: ambiguous; none: a new product).</summary>
    private static JsonObject Recognize(Owner o, IEnumerable<string> text)
    {
        var lines = new JsonArray();
        foreach (var raw in text)
        {
            var m = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"^(?<name>.+?)\s+(?<qty>\d+(?:[.,]\d+)?)\s*(?<unit>\p{L}+)?$");
            if (!m.Success) continue;
            var name = m.Groups["name"].Value;
            var qty = double.Parse(m.Groups["qty"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            var equal = o.Products.Values.Where(p => string.Equals((string?)p["name"], name, StringComparison.OrdinalIgnoreCase)).ToList();
            var near = equal.Count > 0 ? equal
                : o.Products.Values.Where(p => ((string?)p["name"] ?? "").Contains(name, StringComparison.OrdinalIgnoreCase)
                    || name.Contains((string?)p["name"] ?? "\0", StringComparison.OrdinalIgnoreCase)).ToList();
            var status = near.Count == 0 ? "new" : near.Count == 1 ? "matched" : "ambiguous";
            lines.Add(new JsonObject
            {
                ["rawName"] = name, ["qty"] = qty, ["qtyRaw"] = m.Groups["qty"].Value, ["unit"] = m.Groups["unit"].Success ? m.Groups["unit"].Value : null,
                ["confidence"] = equal.Count == 1 ? "high" : "low",
                ["match"] = new JsonObject
                {
                    ["status"] = status, ["productId"] = status == "matched" ? (string?)near[0]["id"] : null, ["qtyInProductUnit"] = status == "matched" ? qty : null,
                    ["candidates"] = new JsonArray(near.Select(p => (JsonNode)new JsonObject
                    {
                        ["productId"] = (string?)p["id"], ["score"] = equal.Contains(p) ? 1 : 0.5, ["qtyInProductUnit"] = qty,
                    }).ToArray()),
                    ["newProduct"] = status == "new" ? new JsonObject { ["name"] = name } : null,
                },
            });
        }
        return new JsonObject { ["lines"] = lines };
    }

    /// <summary>A one-page PDF of plain text lines (Helvetica, ASCII; others shown as '?').</summary>
    private static byte[] Pdf(IReadOnlyList<string> lines)
    {
        static string Esc(string t) => string.Concat(t.Select(c => c is < ' ' or > '~' ? "?" : c is '(' or ')' or '\\' ? "\\" + c : c.ToString()));
        var text = "BT /F1 11 Tf 50 800 Td 14 TL " + string.Concat(lines.Select(l => "(" + Esc(l) + ") ' ")) + "ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets) pdf.Append(CultureInfo.InvariantCulture, $"{off:D10} 00000 n \n");
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>A transfer out that carries marking codes sends its UPD to the receiving warehouse: the
    /// codes still on it (an undone scan takes its code back) with the boxes they are packed in.</summary>
    private static void PostUpd(Owner o, Session s)
    {
        var codes = s.Lines.SelectMany(l => (l["codes"] as JsonArray ?? []).Select(c => (Code: (string?)c, Qty: (double?)l["qtyDelta"] ?? 0)))
            .Where(c => c.Code is not null).GroupBy(c => c.Code!).Where(g => g.Sum(c => c.Qty) > 1e-9).Select(g => g.Key).ToList();
        if (codes.Count == 0) return;
        var n = (o.Upds.Count + 1).ToString(CultureInfo.InvariantCulture);
        o.Upds.Add(new JsonObject
        {
            ["updId"] = "upd-" + n, ["title"] = "UPD " + n + " · " + s.WarehouseId, ["createdAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["warehouseId"] = (string?)s.Open["counterpartWarehouseId"], ["truncated"] = false,
            ["codes"] = new JsonArray(codes.Select(c => (JsonNode)new JsonObject
            {
                ["cis"] = c, ["status"] = (string?)o.Codes.GetValueOrDefault(c)?["status"], ["parent"] = (string?)o.Codes.GetValueOrDefault(c)?["parent"],
                ["productId"] = (string?)o.Codes.GetValueOrDefault(c)?["productId"],
            }).ToArray()),
        });
    }

    /// <summary>A repricing sets each product's price to the last line's new price; a line that takes
    /// the repricing back (no price) leaves the price as it was.</summary>
    private static void PostPrices(Owner o, Session s)
    {
        foreach (var g in s.Lines.Where(l => l["productId"] is not null).GroupBy(l => (string)l["productId"]!))
            if ((double?)g.OrderBy(l => (string?)l["at"], StringComparer.Ordinal).Last()["priceMinor"] is { } minor
                && o.Products.TryGetValue(g.Key, out var product))
                product["price"] = minor / 100;
    }

    /// <summary>Marking: an aggregation packs codes in circulation into the line's box, a
    /// disaggregation unpacks them, an introduction puts new codes in circulation; codes out of
    /// circulation are rejected and listed in the posted result.</summary>
    private static void PostMarking(Owner o, Session s)
    {
        var rejected = new JsonArray();
        foreach (var l in s.Lines)
            foreach (var code in (l["codes"] as JsonArray ?? []).Select(c => (string?)c).OfType<string>())
            {
                var row = o.Codes.GetValueOrDefault(code);
                if (s.Kind == "marking-introduce")
                    o.Codes[code] = row ?? new JsonObject { ["cis"] = code, ["status"] = "in_stock", ["productId"] = (string?)l["productId"] };
                else if ((string?)row?["status"] != "in_stock")
                    rejected.Add(new JsonObject { ["cis"] = code, ["reason"] = "not_in_stock" });
                else if (s.Kind == "marking-aggregate") row!["parent"] = (string?)l["sscc"];
                else row!.Remove("parent");
            }
        s.Posted = new JsonObject
        {
            ["marking"] = new JsonObject { ["docIds"] = new JsonArray("mk-" + s.Id), ["status"] = "recorded", ["rejected"] = rejected },
        };
    }
}
