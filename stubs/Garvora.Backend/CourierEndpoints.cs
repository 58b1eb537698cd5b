// Stand-in for the product's own courier backend, which can't be had here, under the API base
// /courier: the orders list and the canonical order read (POST /courier/admin/orders/list, modes
// "live" and "canon"); the orders bucket's home agent for the courier's order signals
// (PUT /courier/sync/storage/{bucket}/{key}: an update is deep-merged into the order, a courier
// lifecycle command is judged and applied, the verdict kept as the operation's receipt at
// GET /courier/admin/storage/ops/{id}); the venue placing or changing an order
// (PUT /courier/orders/{domain}/{orderId}); and the live feed (/courier/ws, "order.updated" on every
// change). All state is kept in memory.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class CourierEndpoints
{
    private const string LifecycleKey = "courierLifecycleCmd";
    private const string RefusalPrefix = "courier_lifecycle_";

    private sealed class Order(string domain, JsonObject body)
    {
        public string Domain { get; } = domain;
        public JsonObject Body { get; set; } = body;
        public int Revision { get; set; } = 1;
    }

    public static WebApplication MapCourierEndpoints(this WebApplication app)
    {
        var gate = new object();
        var orders = new Dictionary<string, Order>(StringComparer.OrdinalIgnoreCase);
        var receipts = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var sockets = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
        var listVersion = 0;

        // The venue places an order or changes it (a reassignment, a cancel): the body replaces it.
        app.MapPut("/courier/orders/{domain}/{orderId}", async (string domain, string orderId, HttpRequest req) =>
        {
            if (JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) is not JsonObject body)
                return Results.BadRequest();
            body["orderId"] = orderId.ToUpperInvariant();
            body["updatedAt"] = Now();
            lock (gate)
            {
                orders[orderId] = orders.TryGetValue(orderId, out var o)
                    ? new Order(o.Domain, body) { Revision = o.Revision + 1 }
                    : new Order(domain.ToUpperInvariant(), body);
                listVersion++;
            }
            await BroadcastAsync(orderId, body);
            return Results.Ok();
        });

        app.MapPost("/courier/admin/orders/list", async (HttpRequest req) =>
        {
            if (!req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
                return Results.Json(new JsonObject { ["error"] = "no_session" }, statusCode: 401);
            var ask = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject ?? [];
            var etag = ask["etag"]?.GetValue<string>();
            lock (gate)
            {
                switch (ask["mode"]?.GetValue<string>())
                {
                    case "live":
                        var listTag = "list-" + listVersion;
                        if (etag == listTag)
                            return Json(new JsonObject { ["etag"] = listTag, ["notModified"] = true });
                        var list = new JsonObject();
                        foreach (var (id, o) in orders)
                            list[id] = new JsonObject
                            {
                                ["locationId"] = o.Body["locationId"]?.DeepClone(),
                                ["orderNumber"] = o.Body["orderNumber"]?.DeepClone(),
                                ["status"] = o.Body["status"]?.DeepClone(),
                                ["totalPrice"] = o.Body["totalAmount"]?.DeepClone(),
                                ["orderType"] = o.Body["orderType"]?.DeepClone(),
                                ["updatedAt"] = o.Body["updatedAt"]?.DeepClone(),
                            };
                        return Json(new JsonObject { ["etag"] = listTag, ["orders"] = list });
                    case "canon":
                        if (!orders.TryGetValue(ask["orderId"]?.GetValue<string>() ?? "", out var order)
                            || !string.Equals(order.Domain, ask["domain"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
                            return Json(new JsonObject { ["found"] = false });
                        var tag = "rev-" + order.Revision;
                        return Json(etag == tag
                            ? new JsonObject { ["found"] = true, ["etag"] = tag, ["notModified"] = true }
                            : new JsonObject { ["found"] = true, ["etag"] = tag, ["order"] = order.Body.DeepClone() });
                    default:
                        return Results.Json(new JsonObject { ["error"] = "unknown_mode" }, statusCode: 400);
                }
            }
        });

        // The orders bucket: an order signal is processed as it lands, once per operation.
        app.MapPut("/courier/sync/storage/{bucket}/{**key}", async (string bucket, string key, HttpRequest req) =>
        {
            if (!key.Contains(".order.", StringComparison.Ordinal)
                || JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) is not JsonObject body
                || body["_cmd"] is not JsonObject cmd || cmd["operationId"]?.GetValue<string>() is not { } operationId)
                return Results.Ok();
            var orderId = (cmd["scope"] as JsonObject)?["orderId"]?.GetValue<string>() ?? "";
            JsonObject? changed = null;
            lock (gate)
            {
                if (receipts.ContainsKey(operationId)) return Results.Ok();
                string? refusal;
                if (!orders.TryGetValue(orderId, out var order)) refusal = "order_not_found";
                else
                {
                    var next = (JsonObject)order.Body.DeepClone();
                    refusal = body[LifecycleKey] is JsonObject lifecycle
                        ? ApplyLifecycle(next, lifecycle) is { } code ? RefusalPrefix + code : null
                        : ApplyUpdate(next, body);
                    if (refusal is null)
                    {
                        next["updatedAt"] = Now();
                        order.Body = next;
                        order.Revision++;
                        listVersion++;
                        changed = next;
                    }
                }
                receipts[operationId] = new JsonObject
                {
                    ["state"] = refusal is null ? "applied" : "rejected",
                    ["result"] = refusal is null ? new JsonObject() : new JsonObject { ["code"] = refusal },
                };
            }
            if (changed is not null) await BroadcastAsync(orderId, changed);
            return Results.Ok();
        });

        app.MapGet("/courier/admin/storage/ops/{id}", (string id, HttpRequest req) =>
        {
            if (!req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
                return Results.Json(new JsonObject { ["error"] = "no_session" }, statusCode: 401);
            lock (gate)
                return receipts.TryGetValue(id, out var r)
                    ? Json(r)
                    : Results.Json(new JsonObject { ["error"] = "not_found" }, statusCode: 404);
        });

        app.Map("/courier/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(ctx.Request.Query["token"]))
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            sockets[ws] = new SemaphoreSlim(1, 1);
            var buffer = new byte[1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                    if ((await ws.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType == WebSocketMessageType.Close) break;
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            sockets.TryRemove(ws, out _);
        });

        async Task BroadcastAsync(string orderId, JsonObject order)
        {
            var frame = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["type"] = "order.updated",
                ["data"] = new JsonObject { ["orderId"] = orderId.ToUpperInvariant(), ["status"] = order["status"]?.DeepClone() },
            }.ToJsonString());
            foreach (var (ws, send) in sockets)
            {
                await send.WaitAsync();
                try { await ws.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { sockets.TryRemove(ws, out _); }
                finally { send.Release(); }
            }
        }

        return app;
    }

    private static IResult Json(JsonObject o) => Results.Text(o.ToJsonString(), "application/json");

    private static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    /// <summary>An order update: every key but the signal's own is merged in, objects key by key
    /// (a pickup stamps courier.pickedUpAt and keeps the courier). Nothing is refused.</summary>
    private static string? ApplyUpdate(JsonObject order, JsonObject body)
    {
        foreach (var (key, value) in body)
            if (key is not ("_cmd" or "chainId" or "courierAction")) Merge(order, key, value);
        return null;
    }

    private static void Merge(JsonObject into, string key, JsonNode? value)
    {
        if (value is JsonObject patch && into[key] is JsonObject target)
            foreach (var (k, v) in patch) Merge(target, k, v);
        else into[key] = value?.DeepClone();
    }

    /// <summary>Judges a courier lifecycle command against the order as the home agent does and
    /// applies it; returns the refusal code, or null once applied.</summary>
    private static string? ApplyLifecycle(JsonObject order, JsonObject cmd)
    {
        var courier = order["courier"] as JsonObject ?? [];
        var status = Str(order["status"]).ToLowerInvariant();
        if (Str(courier["sub"]) != Str(cmd["holderSub"]) || Str(courier["takenAt"]) != Str(cmd["takenAt"]))
            return "stale_assignment";
        if (status is "delivered" or "cancelled" or "rejected" or "refunded" || Str(courier["deliveredAt"]).Length > 0)
            return "order_closed";
        if (Str(courier["pickedUpAt"]).Length == 0) return "not_picked_up";

        var block = order["courierLifecycle"] is JsonObject b && Str(b["holderSub"]) == Str(cmd["holderSub"])
            && Str(b["takenAt"]) == Str(cmd["takenAt"])
            ? b
            : new JsonObject { ["v"] = 1, ["holderSub"] = Str(cmd["holderSub"]), ["takenAt"] = Str(cmd["takenAt"]), ["phase"] = "", ["attempts"] = new JsonArray() };
        var phase = Str(block["phase"]);
        if (block["attempts"] is not JsonArray attempts) block["attempts"] = attempts = [];
        var open = phase == "unavailable"
            ? attempts.OfType<JsonObject>().LastOrDefault(a => Str(a["decision"]).Length == 0)
            : null;
        var now = Now();
        switch (Str(cmd["type"]))
        {
            case "customer_unavailable":
                if (phase == "returning") return "return_open";
                if (open is not null) return "attempt_open";
                attempts.Add(new JsonObject
                {
                    ["id"] = Str(cmd["id"]), ["reason"] = Str(cmd["reason"]) is { Length: > 0 } r ? r : "other",
                    ["note"] = cmd["note"]?.DeepClone(), ["at"] = now, ["bySub"] = Str(cmd["holderSub"]), ["waitMin"] = 5,
                    ["waitUntil"] = DateTimeOffset.UtcNow.AddMinutes(5).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                });
                block["phase"] = "unavailable";
                break;
            case "retry_delivery":
                if (open is null || Str(open["id"]) != Str(cmd["attemptId"])) return "no_open_attempt";
                Decide(open, "retry");
                block["phase"] = "";
                break;
            case "return_to_venue":
                if (phase == "returning") return "return_open";
                if (open is not null && Str(open["id"]) != Str(cmd["attemptId"])) return "attempt_open";
                if (open is not null) Decide(open, "return");
                block["phase"] = "returning";
                block["return"] = new JsonObject
                {
                    ["id"] = Str(cmd["id"]), ["reason"] = Str(cmd["reason"]) is { Length: > 0 } rr ? rr : "other",
                    ["note"] = cmd["note"]?.DeepClone(), ["at"] = now, ["bySub"] = Str(cmd["holderSub"]),
                    ["fromStatus"] = status, ["attemptId"] = cmd["attemptId"]?.DeepClone(),
                    ["holderSub"] = Str(cmd["holderSub"]), ["holderName"] = courier["name"]?.DeepClone(),
                    ["takenAt"] = Str(cmd["takenAt"]), ["pickedUpAt"] = courier["pickedUpAt"]?.DeepClone(),
                };
                order["status"] = "returning";
                break;
            default:
                return "invalid_command";
        }
        if (block.Parent is null) order["courierLifecycle"] = block;
        return null;

        void Decide(JsonObject attempt, string decision)
        {
            attempt["decision"] = decision;
            attempt["decisionId"] = Str(cmd["id"]);
            attempt["decidedAt"] = now;
            attempt["decidedBySub"] = Str(cmd["holderSub"]);
        }
    }
}
