// Stand-in for the product's guest-chat backend, which can't be had here: the admin chat surface
// (/admin/chat/...), the route a guest's website starts a chat and writes on (/api/v1/chat/start),
// stored uploads (/media/{key}) and the refresh stream (/ws, chat:message|update|status), all on
// this app's own in-memory state. The bearer token is required but not verified (no sign-in service).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class ChatEndpoints
{
    private sealed class Conversation
    {
        public required string Id, Domain, LocationId, CreatedAt;
        public JsonObject Visitor = new();
        public string Status = "open", Assignee = "", SnoozedUntil = "", PendingSince = "", LastActivityAt = "";
        public int Unread;
        public List<JsonObject> Messages = [];
        public JsonObject? Ticket;
    }

    private sealed class Store
    {
        public readonly Dictionary<string, Conversation> Conversations = [];
        public readonly Dictionary<string, (byte[] Bytes, string Mime)> Media = [];
        public readonly Dictionary<string, JsonObject> Operators = [];
        public readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> Sockets = new();
        public int TicketNumber;
    }

    private static readonly string[] Statuses = ["open", "bot", "pending", "resolved"];

    public static WebApplication MapChatEndpoints(this WebApplication app)
    {
        var store = new Store();

        // The guest's website: starts (or resumes) the visitor's one conversation, with a message.
        app.MapPost("/api/v1/chat/start", async (JsonObject body) =>
        {
            Conversation c;
            lock (store)
            {
                var visitor = body["visitor"] as JsonObject ?? new JsonObject();
                var visitorId = Str(visitor, "visitorId");
                var domain = Str(body, "domain").ToUpperInvariant();
                var locationId = Str(body, "locationId");
                c = store.Conversations.Values.FirstOrDefault(x => visitorId.Length > 0
                        && x.LocationId == locationId && Str(x.Visitor, "visitorId") == visitorId)
                    ?? new Conversation { Id = Guid.NewGuid().ToString("N"), Domain = domain, LocationId = locationId, CreatedAt = Now() };
                store.Conversations[c.Id] = c;
                c.Visitor = (JsonObject)visitor.DeepClone();
                var content = Str(body, "content").Trim();
                if (content.Length > 0)
                {
                    Add(c, "incoming", content, Str(visitor, "name"));
                    c.Unread++;
                }
            }
            await BroadcastAsync(store, "chat:message", c);
            lock (store) return Results.Json(ConversationJson(c, ""));
        });

        app.MapGet("/media/{key}", (string key) =>
        {
            lock (store)
                return store.Media.TryGetValue(key, out var m) ? Results.Bytes(m.Bytes, m.Mime) : Results.NotFound();
        });

        app.Map("/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(ctx.Request.Query["token"]))
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            store.Sockets[ws] = new SemaphoreSlim(1, 1);
            var buffer = new byte[4096];
            try
            {
                // Client frames (pings) are read and dropped; the stream only pushes.
                while (ws.State == WebSocketState.Open)
                    if ((await ws.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType == WebSocketMessageType.Close) break;
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            store.Sockets.TryRemove(ws, out _);
        });

        var admin = app.MapGroup("/admin/chat");
        admin.AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers.Authorization.ToString() is { Length: > 7 } auth && auth.StartsWith("Bearer ")
                ? await next(ctx)
                : Results.StatusCode(401));

        admin.MapGet("/inbox", (HttpRequest req, string locationId, string domain) =>
        {
            lock (store)
            {
                var list = new JsonObject();
                foreach (var c in store.Conversations.Values.Where(c => c.LocationId == locationId && c.Domain == domain))
                    list[c.Id] = EntryJson(c);
                return Results.Json(new JsonObject { ["conversations"] = list, ["updatedAt"] = Now(), ["mediaBaseUrl"] = MediaBase(req) });
            }
        });

        admin.MapGet("/conversation", (HttpRequest req, string domain, string conversationId) =>
        {
            lock (store)
                return store.Conversations.TryGetValue(conversationId, out var c) && c.Domain == domain
                    ? Results.Json(ConversationJson(c, MediaBase(req)))
                    : Error(404, "Not found");
        });

        admin.MapGet("/settings", (string locationId) =>
        {
            lock (store)
                return Results.Json(new JsonObject
                {
                    ["settings"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["routing"] = new JsonObject { ["operators"] = new JsonArray([.. store.Operators.Keys.Select(k => (JsonNode)k)]) },
                    },
                });
        });

        admin.MapPost("/reply", (JsonObject body) => Change(store, body, "chat:update", c =>
        {
            var content = Str(body, "content").Trim();
            var attachment = body["attachment"] as JsonObject;
            if (content.Length == 0 && attachment is null) return "empty_message";
            if (attachment is not null && !store.Media.ContainsKey(Str(attachment, "key"))) return "unknown_attachment";
            Add(c, "outgoing", content, "", (JsonObject?)attachment?.DeepClone());
            return null;
        }));

        admin.MapPost("/note", (JsonObject body) => Change(store, body, "chat:update", c =>
        {
            var content = Str(body, "content").Trim();
            if (content.Length == 0) return "empty_message";
            Add(c, "note", content, Str(body, "senderName"));
            return null;
        }));

        admin.MapPost("/upload", (JsonObject body) =>
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(Str(body, "dataBase64")); }
            catch (FormatException) { return Error(400, "bad_data"); }
            if (bytes.Length == 0) return Error(400, "bad_data");
            var key = Guid.NewGuid().ToString("N");
            lock (store)
            {
                if (!store.Conversations.ContainsKey(Str(body, "conversationId"))) return Error(404, "Not found");
                store.Media[key] = (bytes, Str(body, "mime"));
            }
            return Results.Json(new JsonObject { ["key"] = key });
        });

        admin.MapPost("/assign", (JsonObject body) => Change(store, body, "chat:update", c =>
        {
            c.Assignee = Str(body, "assignee").Trim().ToLowerInvariant();
            Add(c, "activity", c.Assignee.Length > 0 ? "assign:" + c.Assignee : "unassign", Str(body, "senderName"));
            return null;
        }));

        admin.MapPost("/status", (JsonObject body) => Change(store, body, "chat:status", c =>
        {
            var status = Str(body, "status");
            if (!Statuses.Contains(status)) return "bad_status";
            if (status == "pending" && c.Status != "pending") c.PendingSince = Now();
            if (status == "resolved") c.SnoozedUntil = "";
            c.Status = status;
            Add(c, "activity", "status:" + status, Str(body, "senderName"));
            return null;
        }));

        admin.MapPost("/snooze", (JsonObject body) => Change(store, body, "chat:update", c =>
        {
            var until = Str(body, "until");
            if (until.Length > 0 && !DateTimeOffset.TryParse(until, out _)) return "bad_until";
            c.SnoozedUntil = until;
            return null;
        }));

        admin.MapPost("/read", (JsonObject body) => Change(store, body, null, c => { c.Unread = 0; return null; }));

        admin.MapPost("/ticket", async (JsonObject body) =>
        {
            var result = await Change(store, body, "chat:update", c =>
            {
                var t = c.Ticket ??= new JsonObject
                {
                    ["number"] = ++store.TicketNumber, ["display"] = $"{c.Domain}/{store.TicketNumber:D5}",
                    ["subject"] = "", ["source"] = "operator",
                };
                if (Str(body, "subject") is { Length: > 0 } subject) t["subject"] = subject;
                t["category"] = Str(body, "category");
                var oldRef = t["ref"] as JsonObject;
                var newRef = (JsonObject?)body["ref"]?.DeepClone();
                // A ref stays verified only while its kind and id are unchanged.
                if (newRef is not null)
                    newRef["verified"] = oldRef is not null && oldRef["verified"]?.GetValue<bool>() == true
                        && Str(oldRef, "kind") == Str(newRef, "kind") && Str(oldRef, "id") == Str(newRef, "id");
                t["ref"] = newRef;
                t["fields"] = body["fields"]?.DeepClone() ?? new JsonObject();
                return null;
            });
            return result is IStatusCodeHttpResult { StatusCode: not 200 }
                ? result
                : Results.Json(new JsonObject { ["conversationId"] = Str(body, "conversationId") });
        });

        admin.MapGet("/operator-status", () =>
        {
            lock (store)
                return Results.Json(new JsonObject
                {
                    ["operators"] = new JsonArray([.. store.Operators.Values.Select(o => o.DeepClone())]),
                    ["anyOnline"] = store.Operators.Values.Any(o => Str(o, "status") == "online"),
                    ["autoOfflineSec"] = 300,
                    ["heartbeatSec"] = 120,
                });
        });

        admin.MapPost("/operator-status", (JsonObject body) =>
        {
            var email = Str(body, "senderName").Trim().ToLowerInvariant();
            if (email.Length == 0) return Error(400, "no_email");
            lock (store)
            {
                var now = Now();
                if (!store.Operators.TryGetValue(email, out var row))
                    store.Operators[email] = row = new JsonObject
                    {
                        ["email"] = email, ["status"] = "online", ["chosen"] = "online", ["reason"] = "", ["changedAt"] = now,
                    };
                // No status means a heartbeat: only the last-seen mark moves.
                if (body["status"] is not null && Str(body, "status") != Str(row, "chosen"))
                {
                    row["status"] = Str(body, "status");
                    row["chosen"] = Str(body, "status");
                    row["changedAt"] = now;
                }
                row["lastSeenAt"] = now;
                row["source"] = Str(body, "source");
                return Results.Json(new JsonObject { ["me"] = row.DeepClone() });
            }
        });

        return app;
    }

    /// <summary>Applies <paramref name="change"/> (null, or an error code) to the named conversation and signals the stream.</summary>
    private static async Task<IResult> Change(Store store, JsonObject body, string? signal, Func<Conversation, string?> change)
    {
        Conversation? c;
        lock (store)
        {
            if (!store.Conversations.TryGetValue(Str(body, "conversationId"), out c)
                || c.Domain != Str(body, "domain").ToUpperInvariant())
                return Error(404, "Not found");
            if (change(c) is { } error) return Error(400, error);
        }
        if (signal is not null) await BroadcastAsync(store, signal, c);
        return Results.Ok();
    }

    private static void Add(Conversation c, string type, string content, string senderName, JsonObject? attachment = null)
    {
        var at = Now();
        c.Messages.Add(new JsonObject
        {
            ["messageId"] = Guid.NewGuid().ToString("N"), ["type"] = type, ["content"] = content,
            ["senderName"] = senderName, ["at"] = at, ["attachment"] = attachment,
        });
        c.LastActivityAt = at;
    }

    private static JsonObject EntryJson(Conversation c)
    {
        var last = c.Messages.LastOrDefault();
        var entry = new JsonObject
        {
            ["conversationId"] = c.Id, ["status"] = c.Status, ["visitor"] = c.Visitor.DeepClone(),
            ["snoozedUntil"] = c.SnoozedUntil, ["lastMessage"] = last is null ? "" : Str(last, "content"),
            ["lastMessageType"] = last is null ? "" : Str(last, "type"), ["unreadByOperator"] = c.Unread,
            ["assignee"] = c.Assignee, ["pendingSince"] = c.PendingSince, ["createdAt"] = c.CreatedAt,
            ["lastActivityAt"] = c.LastActivityAt,
        };
        if (c.Ticket is { } t)
            entry["ticket"] = new JsonObject
            {
                ["number"] = t["number"]!.DeepClone(), ["display"] = Str(t, "display"), ["subject"] = Str(t, "subject"),
                ["category"] = Str(t, "category"), ["refKind"] = t["ref"] is JsonObject r ? Str(r, "kind") : "",
            };
        return entry;
    }

    private static JsonObject ConversationJson(Conversation c, string mediaBase) => new()
    {
        ["conversationId"] = c.Id, ["domain"] = c.Domain, ["locationId"] = c.LocationId, ["status"] = c.Status,
        ["visitor"] = c.Visitor.DeepClone(), ["assignee"] = c.Assignee, ["snoozedUntil"] = c.SnoozedUntil,
        ["unreadByOperator"] = c.Unread, ["createdAt"] = c.CreatedAt, ["lastActivityAt"] = c.LastActivityAt,
        ["messages"] = new JsonArray([.. c.Messages.Select(m => m.DeepClone())]),
        ["mediaBaseUrl"] = mediaBase, ["ticket"] = c.Ticket?.DeepClone(),
    };

    private static async Task BroadcastAsync(Store store, string type, Conversation c)
    {
        var frame = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["type"] = type, ["data"] = new JsonObject { ["conversationId"] = c.Id, ["locationId"] = c.LocationId },
        }.ToJsonString());
        foreach (var (ws, gate) in store.Sockets)
        {
            await gate.WaitAsync();
            try { await ws.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { store.Sockets.TryRemove(ws, out _); }
            finally { gate.Release(); }
        }
    }

    private static string MediaBase(HttpRequest req) => $"{req.Scheme}://{req.Host}/media";

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    private static string Str(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
}
