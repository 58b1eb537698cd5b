// Stand-in for the cloud's live orders feed, which can't be had here: the WebSocket the orders
// monitor follows (GET /ws/orders?token=, the caller named by its JWT's claims, read not verified)
// and the order-event fan-out behind it (POST /orders/events {type, data}, as the order pipeline
// posts when it has applied a change): each event goes, as one {type, data} frame, to every socket
// held open under the same owner, and to no other owner's. The socket is also the hardware relay: a client's
// "hardware.command" frame goes to the owner's venue bridge (the hardware bridge stand-in, with a receipt and a
// kitchen printer and the fiscal register), and its "hardware.result" answer comes back on the same socket. A
// "queue.call" frame (an order number called for the pickup board) goes as a {type: "queue.call", data} frame to every
// socket of the same owner, the boards among them.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.HardwareBridge.Stub;

namespace Garvora.Backend;

public static class OrdersMonitorEndpoints
{
    public static WebApplication MapOrdersMonitorEndpoints(this WebApplication app)
    {
        var sockets = new ConcurrentDictionary<WebSocket, (string Owner, SemaphoreSlim Send)>();
        var bridges = new ConcurrentDictionary<string, HardwareBridgeStub>(StringComparer.Ordinal);

        app.Map("/ws/orders", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || OwnerOf(ctx.Request.Query["token"].ToString()) is not { } owner)
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var send = new SemaphoreSlim(1, 1);
            sockets[ws] = (owner, send);
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            try
            {
                // A hardware command goes to the owner's bridge and its answer back on this socket; other client
                // frames (pings) are dropped.
                while (ws.State == WebSocketState.Open)
                {
                    var read = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (read.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, read.Count);
                    if (!read.EndOfMessage) continue;
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    if (QueueCall(text) is { } call)
                    {
                        await ToOwnerAsync(owner, Encoding.UTF8.GetBytes(new JsonObject { ["type"] = "queue.call", ["data"] = call }.ToJsonString()));
                        continue;
                    }
                    string? answer = null;
                    try { bridges.GetOrAdd(owner, _ => new HardwareBridgeStub("receipt_printer", "kitchen-1")).Receive(text, a => answer = a); }
                    catch (Exception e) when (e is JsonException or InvalidOperationException) { }
                    if (answer is null) continue;
                    await send.WaitAsync();
                    try { await ws.SendAsync(Encoding.UTF8.GetBytes(answer), WebSocketMessageType.Text, true, CancellationToken.None); }
                    finally { send.Release(); }
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            sockets.TryRemove(ws, out _);
        });

        app.MapPost("/orders/events", async (HttpRequest req) =>
        {
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || OwnerOf(auth["Bearer ".Length..]) is not { } owner)
                return Results.Json(new JsonObject { ["error"] = "auth_required" }, statusCode: 401);
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || body["type"]?.GetValue<string>() is not { Length: > 0 } type)
                return Results.Json(new JsonObject { ["error"] = "invalid_event" }, statusCode: 400);
            var frame = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["data"] = body["data"]?.DeepClone() }.ToJsonString());
            return Results.Json(new JsonObject { ["delivered"] = await ToOwnerAsync(owner, frame) });
        });
        return app;

        async Task<int> ToOwnerAsync(string owner, byte[] frame)
        {
            var sent = 0;
            foreach (var (ws, (to, send)) in sockets)
            {
                if (to != owner || ws.State != WebSocketState.Open) continue;
                await send.WaitAsync();
                try { await ws.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); sent++; }
                catch (WebSocketException) { }
                finally { send.Release(); }
            }
            return sent;
        }
    }

    /// <summary>A till's call of an order number for the pickup board ({action: "queue.call", domain, orderNumber}), or
    /// null for any other frame.</summary>
    private static JsonObject? QueueCall(string text)
    {
        try { return JsonNode.Parse(text) is JsonObject o && o["action"]?.GetValue<string>() == "queue.call" ? o : null; }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>The owner a JWT's claims name (custom:ownerId, else its sub).</summary>
    internal static string? OwnerOf(string token) => PosServiceEndpoints.AccountOf(token)?.Owner;
}
