// Stand-in for the product's own HTTP backend: the calls of the till's shift, cash, staff and receipt commands (019
// Pos) that no other file serves, which can't be had here. The crm's counterparties (saved as the back office saves
// them, searched by the till's supplier picker) and the payment claims against a supplier (one per paymentRef, a
// replay answered as a duplicate); a staff shift's declared cash tips (on the shared StaffClock); a receipt's copy
// sent by e-mail, SMS or link (POST /receipts, action send; the other actions go on), counted per receipt and channel
// up to the channel's limit, a repeated opId answered as a replay; the location's work chat, whose roster is the owner's
// people who opened it (the owner as owner, others in their token's role; on shift while the StaffClock has their shift
// open), and the messages posted to a channel with their mentions. State is kept in memory per owner; the caller is
// named by its bearer JWT's claims (read, not verified).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class ShiftEndpoints
{
    public static WebApplication MapShiftEndpoints(this WebApplication app, StaffClock clock)
    {
        var gate = new object();
        var counterparties = new List<(string Owner, JsonObject Card)>();
        var payments = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var sends = new Dictionary<string, int>(StringComparer.Ordinal);
        var sendOps = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var members = new Dictionary<string, Account>(StringComparer.Ordinal);
        var messages = new Dictionary<string, JsonArray>(StringComparer.Ordinal);

        // ---- the crm's counterparties: saved by the back office, searched by the till
        app.MapPost("/admin/crm/counterparties/save", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            if (Str(body, "displayName") is not { } name) return Error(400, "invalid_name");
            lock (gate)
            {
                var card = new JsonObject
                {
                    ["id"] = Str(body, "id") ?? "cp-" + (counterparties.Count + 1), ["displayName"] = name,
                    ["roles"] = new JsonArray(((body["roles"] as JsonArray)?.Select(r => (JsonNode?)r?.GetValue<string>()) ?? []).ToArray()),
                };
                counterparties.RemoveAll(c => c.Owner == who.Owner && Str(c.Card, "id") == Str(card, "id"));
                counterparties.Add((who.Owner, card));
                return Results.Json(new JsonObject { ["item"] = card.DeepClone() });
            }
        });
        app.MapPost("/admin/crm/counterparties/list", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            var filters = body["filters"] as JsonObject;
            var search = Str(filters, "search") ?? "";
            var role = Str(filters, "role");
            var limit = body["limit"] is JsonValue l && l.TryGetValue(out int n) ? n : 50;
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["items"] = new JsonArray(counterparties
                        .Where(c => c.Owner == who.Owner && Str(c.Card, "displayName")!.Contains(search, StringComparison.OrdinalIgnoreCase)
                            && (role is null || HasRole(c.Card, role)))
                        .Take(limit).Select(c => (JsonNode?)c.Card.DeepClone()).ToArray()),
                });
        });

        // ---- a supplier payment claim: once per paymentRef, to a counterparty that is a supplier
        app.MapPost("/admin/crm/payables/payment", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            var amount = body["amountMinor"] is JsonValue a && a.TryGetValue(out long m) ? m : 0;
            if (Str(body, "paymentRef") is not { } paymentRef || amount <= 0) return Error(400, "invalid_request");
            lock (gate)
            {
                if (payments.TryGetValue(who.Owner + "/" + paymentRef, out var seen))
                    return Results.Json(new JsonObject { ["payment"] = seen.DeepClone(), ["duplicate"] = true });
                var card = counterparties.FirstOrDefault(c => c.Owner == who.Owner && Str(c.Card, "id") == Str(body, "counterpartyId")).Card;
                if (card is null) return Error(404, "counterparty_not_found");
                if (!HasRole(card, "supplier")) return Error(409, "not_supplier");
                var payment = new JsonObject
                {
                    ["counterpartyId"] = Str(card, "id"), ["amountMinor"] = amount, ["paymentRef"] = paymentRef,
                    ["date"] = Str(body, "date"), ["note"] = Str(body, "note"), ["by"] = who.Sub,
                };
                payments[who.Owner + "/" + paymentRef] = payment;
                return Results.Json(new JsonObject { ["payment"] = payment.DeepClone(), ["duplicate"] = false });
            }
        });

        // ---- a staff shift's cash tips, declared by its employee
        app.MapPost("/admin/staff/shifts/{id}/declare-tips", async (HttpRequest req, string id) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            if (body["cashMinor"] is not JsonValue c || !c.TryGetValue(out long cash) || cash < 0) return Error(400, "invalid_amount");
            return clock.DeclareTips(who.Owner, who.Sub, id, cash);
        });

        // ---- the work chat: who is in it and on shift, and a message to a channel
        JsonObject Member(Account a) => new()
        {
            ["sub"] = a.Sub, ["name"] = a.Name, ["role"] = a.Sub == a.Owner ? "owner" : a.Role, ["onShift"] = clock.OnShift(a.Owner, a.Sub),
        };
        app.MapGet("/admin/work-chat/bootstrap", (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            lock (gate)
            {
                members[who.Owner + "/" + who.Sub] = who;
                return Results.Json(new JsonObject
                {
                    ["me"] = Member(who),
                    ["roster"] = new JsonArray([.. members.Values.Where(m => m.Owner == who.Owner).Select(m => (JsonNode?)Member(m))]),
                });
            }
        });
        app.MapPost("/admin/work-chat/channels/{channel}/messages", async (HttpRequest req, string channel) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            if (Str(body, "text") is not { } text) return Error(400, "invalid_text");
            lock (gate)
            {
                var posted = messages.TryGetValue(who.Owner + "/" + channel, out var list) ? list : messages[who.Owner + "/" + channel] = [];
                if (posted.OfType<JsonObject>().FirstOrDefault(m => Str(body, "clientMsgId") is { } id && Str(m, "clientMsgId") == id) is { } same)
                    return Results.Json(new JsonObject { ["message"] = same.DeepClone() });
                var message = new JsonObject
                {
                    ["id"] = "msg-" + (posted.Count + 1), ["channelId"] = channel, ["text"] = text, ["by"] = who.Sub,
                    ["clientMsgId"] = Str(body, "clientMsgId"), ["mentions"] = body["mentions"]?.DeepClone() ?? new JsonArray(),
                };
                posted.Add(message);
                return Results.Json(new JsonObject { ["message"] = message.DeepClone() });
            }
        });

        // ---- a receipt's copy sent (POST /receipts, action send); the other actions go on
        app.Use(async (ctx, next) =>
        {
            if (!HttpMethods.IsPost(ctx.Request.Method) || ctx.Request.Path.Value != "/receipts" || Caller(ctx.Request) is not { } who)
            {
                await next();
                return;
            }
            ctx.Request.EnableBuffering();
            var body = await BodyAsync(ctx.Request);
            ctx.Request.Body.Position = 0;
            if (Str(body, "action") != "send")
            {
                await next();
                return;
            }
            IResult answer;
            lock (gate) answer = Send(who, body);
            await answer.ExecuteAsync(ctx);
        });

        IResult Send(Account who, JsonObject body)
        {
            var channel = Str(body, "channel");
            if (Str(body, "receiptId") is not { } receiptId || channel is not ("email" or "sms" or "link")) return Error(400, "invalid_request");
            var opKey = who.Owner + "/" + Str(body, "opId");
            if (Str(body, "opId") is not null && sendOps.TryGetValue(opKey, out var done))
                return Results.Json(done.DeepClone().AsObject().Also(o => o["replay"] = true));
            var link = "https://receipts.example/" + Uri.EscapeDataString(receiptId);
            string? masked = null;
            if (channel != "link")
            {
                var to = Str(body, "to") ?? "";
                if (channel == "email" && !to.Contains('@')) return Error(400, "invalid_email");
                if (channel == "sms" && to.Count(char.IsAsciiDigit) < 7) return Error(400, "invalid_phone");
                var key = who.Owner + "/" + receiptId + "/" + channel;
                var sent = sends.GetValueOrDefault(key);
                if (sent >= (channel == "sms" ? 2 : 5)) return Error(429, "send_limit");
                sends[key] = ++sent;
                masked = channel == "email" ? to[0] + "***" + to[to.IndexOf('@')..] : to[..Math.Min(4, to.Length)] + " *** " + to[^2..];
            }
            var reply = new JsonObject
            {
                ["ok"] = true, ["channel"] = channel, ["link"] = link, ["toMasked"] = masked,
                ["sent"] = channel == "link" ? 0 : sends[who.Owner + "/" + receiptId + "/" + channel],
            };
            if (Str(body, "opId") is not null) sendOps[opKey] = reply;
            return Results.Json(reply.DeepClone());
        }

        return app;
    }

    private static JsonObject Also(this JsonObject o, Action<JsonObject> change)
    {
        change(o);
        return o;
    }

    private static bool HasRole(JsonObject card, string role) =>
        (card["roles"] as JsonArray)?.Any(r => r is JsonValue v && v.TryGetValue(out string? s) && s == role) == true;

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    private static async Task<JsonObject> BodyAsync(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    private static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    private sealed record Account(string Sub, string Owner, string Name, string Role);

    /// <summary>The account a bearer JWT names: sub, custom:ownerId (the sub when absent), name and custom:role.</summary>
    private static Account? Caller(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : auth.Trim();
        try
        {
            if (PosServiceEndpoints.ClaimsOf(token) is not { } c || c["sub"]?.GetValue<string>() is not { Length: > 0 } sub) return null;
            return new Account(sub, c["custom:ownerId"]?.GetValue<string>() ?? sub,
                c["name"]?.GetValue<string>() ?? c["email"]?.GetValue<string>() ?? "", c["custom:role"]?.GetValue<string>() ?? "");
        }
        catch (InvalidOperationException) { return null; }
    }
}
