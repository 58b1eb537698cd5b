// Stand-in for the product's mail API (the Admin gateway under /admin/mail), which can't be had here.
// It keeps mailboxes, messages and drafts in memory: the bearer token names the caller (a JWT's
// "email" claim, or the token text itself), each address gets its own mailbox when first seen, and a
// sent mail is filed in the sender's "sent" folder and delivered unread to each recipient's inbox.
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class MailEndpoints
{
    private sealed class Box
    {
        public required string Id;
        public required string Address;
        public readonly List<Msg> Messages = [];
        public readonly Dictionary<string, JsonObject> Drafts = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> NotifyModes = new(StringComparer.Ordinal);
        public string NotifyPreview = "full";
    }

    private sealed class Msg
    {
        public required string Id;
        public required string Folder;
        public string FolderId = "";
        public required string From;
        public required List<string> To;
        public required List<string> Cc;
        public required string Subject;
        public required string Text;
        public required string Html;
        public string? InReplyTo;
        public required DateTimeOffset Date;
        public bool Unread;
        public List<string> Tags = [];
        public DateTimeOffset? TrashedAt;
    }

    public static WebApplication MapMailEndpoints(this WebApplication app)
    {
        var gate = new object();
        var boxes = new Dictionary<string, Box>(StringComparer.OrdinalIgnoreCase);
        var mail = app.MapGroup("/admin/mail");

        Box BoxOf(string address)
        {
            if (!boxes.TryGetValue(address, out var box))
                boxes[address] = box = new Box { Id = "mb-" + Guid.NewGuid().ToString("N")[..10], Address = address };
            return box;
        }

        // The caller's address from the bearer token, or null (401).
        string? Caller(HttpRequest req)
        {
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            var token = auth[7..].Trim();
            var parts = token.Split('.');
            if (parts.Length == 3)
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                token = JsonNode.Parse(Convert.FromBase64String(payload))?["email"]?.GetValue<string>() ?? "";
            }
            return token.Length > 0 ? token : null;
        }

        static IResult Error(int status, string code, IEnumerable<string>? recipients = null) =>
            Results.Json(new { error = code, recipients }, statusCode: status);

        // Runs one request for the caller's mailbox, or answers 401/403.
        IResult WithBox(HttpRequest req, string? mailboxId, Func<Box, IResult> work)
        {
            var caller = Caller(req);
            if (caller is null) return Results.StatusCode(401);
            lock (gate)
            {
                var box = BoxOf(caller);
                return string.IsNullOrEmpty(mailboxId) || mailboxId == box.Id ? work(box) : Error(403, "forbidden_mailbox");
            }
        }

        static JsonObject Meta(Msg m) => new()
        {
            ["messageId"] = m.Id, ["folder"] = m.Folder, ["folderId"] = m.FolderId, ["date"] = m.Date.ToString("O"),
            ["from"] = m.From, ["to"] = new JsonArray([.. m.To.Select(t => (JsonNode)t)]),
            ["cc"] = new JsonArray([.. m.Cc.Select(t => (JsonNode)t)]), ["subject"] = m.Subject,
            ["snippet"] = m.Text.Length > 140 ? m.Text[..140] : m.Text, ["unread"] = m.Unread,
            ["hasAttachments"] = false, ["tags"] = new JsonArray([.. m.Tags.Select(t => (JsonNode)t)]),
            ["trashedAt"] = m.TrashedAt?.ToString("O"),
        };

        static async Task<JsonObject> Body(HttpRequest req) =>
            await JsonNode.ParseAsync(req.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject
            ?? new JsonObject();

        static List<string> Strings(JsonNode? node) =>
            node is JsonArray a ? [.. a.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Trim().Length > 0)] : [];

        static string AddressOf(string raw)
        {
            var open = raw.LastIndexOf('<');
            var close = raw.LastIndexOf('>');
            return (open >= 0 && close > open ? raw[(open + 1)..close] : raw).Trim();
        }

        Msg? Find(Box box, string id) => box.Messages.FirstOrDefault(m => m.Id == id);

        mail.MapGet("/mailboxes", (HttpRequest req) => WithBox(req, null, box => Results.Json(new
        {
            mailboxes = new[]
            {
                new
                {
                    mailboxId = box.Id, address = box.Address, displayName = "", isActive = true, isEnabled = true,
                    unreadCount = box.Messages.Count(m => m.Unread && m.Folder == "incoming" && m.TrashedAt is null),
                    folders = new[] { new { id = "archive", name = "Archive" } },
                },
            },
        })));

        // The caller's notification settings: a mode per mailbox (own mailbox defaults to "inbox") and the preview.
        static IResult Notify(Box box) => Results.Json(new
        {
            prefs = new { mailboxes = box.NotifyModes, preview = box.NotifyPreview },
            defaults = new Dictionary<string, string> { [box.Id] = "inbox" },
        });

        mail.MapGet("/notify", (HttpRequest req) => WithBox(req, null, Notify));

        mail.MapPut("/notify/{mailboxId}", async (HttpRequest req, string mailboxId) =>
        {
            var mode = (await Body(req))["mode"]?.GetValue<string>() ?? "";
            return WithBox(req, mailboxId, box =>
            {
                if (mode is not ("all" or "inbox" or "off")) return Error(400, "bad_mode");
                box.NotifyModes[mailboxId] = mode;
                return Notify(box);
            });
        });

        mail.MapPut("/notify", async (HttpRequest req) =>
        {
            var preview = (await Body(req))["preview"]?.GetValue<string>() ?? "";
            return WithBox(req, null, box =>
            {
                if (preview is not ("none" or "mailbox" or "full")) return Error(400, "bad_preview");
                box.NotifyPreview = preview;
                return Notify(box);
            });
        });

        mail.MapGet("/messages", (HttpRequest req, string mailboxId, string? folder, string? folderId, string? view,
            string? label, string? cursor, int? limit) => WithBox(req, mailboxId, box =>
        {
            var rows = box.Messages
                .Where(m => m.Folder == (folder ?? "incoming"))
                .Where(m => view == "trash" ? m.TrashedAt is not null : m.TrashedAt is null)
                .Where(m => view is not null || label is not null || folder == "sent" || m.FolderId == (folderId ?? ""))
                .Where(m => label is null || m.Tags.Contains(label))
                .OrderByDescending(m => m.Date).ToList();
            var from = int.TryParse(cursor, out var c) ? c : 0;
            var take = limit ?? 50;
            var page = rows.Skip(from).Take(take).Select(Meta).ToList();
            return Results.Json(new { messages = page, nextCursor = from + take < rows.Count ? (from + take).ToString() : null });
        }));

        mail.MapGet("/messages/{id}", (HttpRequest req, string id, string mailboxId) => WithBox(req, mailboxId, box =>
            Find(box, id) is { } m
                ? Results.Json(new { meta = Meta(m), text = m.Text, html = m.Html, attachments = Array.Empty<object>() })
                : Error(404, "message_not_found")));

        void Flag(string path, Action<Msg, JsonObject> change) =>
            mail.MapPost(path, async (HttpRequest req, string id) =>
            {
                var body = await Body(req);
                return WithBox(req, body["mailboxId"]?.GetValue<string>(), box =>
                {
                    if (Find(box, id) is not { } m) return Error(404, "message_not_found");
                    change(m, body);
                    return Results.Json(new { ok = true });
                });
            });
        Flag("/messages/{id}/read", (m, _) => m.Unread = false);
        Flag("/messages/{id}/unread", (m, _) => m.Unread = true);
        Flag("/messages/{id}/folder", (m, b) => m.FolderId = b["folderId"]?.GetValue<string>() ?? "");
        Flag("/messages/{id}/trash", (m, _) => m.TrashedAt = DateTimeOffset.UtcNow);
        Flag("/messages/{id}/restore", (m, _) => m.TrashedAt = null);

        mail.MapPut("/messages/{id}/tags", async (HttpRequest req, string id) =>
        {
            var body = await Body(req);
            return WithBox(req, body["mailboxId"]?.GetValue<string>(), box =>
            {
                if (Find(box, id) is not { } m) return Error(404, "message_not_found");
                m.Tags = Strings(body["tags"]).Distinct().ToList();
                return Results.Json(new { tags = m.Tags });
            });
        });

        mail.MapDelete("/messages/{id}", (HttpRequest req, string id, string mailboxId) => WithBox(req, mailboxId, box =>
        {
            if (Find(box, id) is not { } m) return Error(404, "message_not_found");
            if (m.TrashedAt is null) return Error(409, "not_in_trash");
            box.Messages.Remove(m);
            return Results.NoContent();
        }));

        mail.MapPost("/send", async (HttpRequest req) =>
        {
            var body = await Body(req);
            return WithBox(req, body["mailboxId"]?.GetValue<string>(), box =>
            {
                var to = Strings(body["to"]);
                var cc = Strings(body["cc"]);
                if (to.Count + cc.Count == 0) return Error(400, "no_recipients");
                var bad = to.Concat(cc).Where(r => !AddressOf(r).Contains('@')).ToList();
                if (bad.Count > 0) return Error(400, "invalid_recipient", bad);
                if (to.Count + cc.Count > 10) return Error(400, "recipient_limit");
                var id = "m-" + Guid.NewGuid().ToString("N")[..12];
                Msg Copy(string folder, bool unread) => new()
                {
                    Id = id, Folder = folder, From = box.Address, To = to, Cc = cc, Unread = unread,
                    Subject = body["subject"]?.GetValue<string>() ?? "", Text = body["text"]?.GetValue<string>() ?? "",
                    Html = body["html"]?.GetValue<string>() ?? "", InReplyTo = body["inReplyTo"]?.GetValue<string>(),
                    Date = DateTimeOffset.UtcNow,
                };
                box.Messages.Add(Copy("sent", false));
                foreach (var address in to.Concat(cc).Select(AddressOf).Distinct(StringComparer.OrdinalIgnoreCase))
                    BoxOf(address).Messages.Add(Copy("incoming", true));
                return Results.Json(new { messageId = id });
            });
        });

        mail.MapGet("/drafts", (HttpRequest req, string mailboxId, string? status) => WithBox(req, mailboxId, box => Results.Json(new
        {
            drafts = box.Drafts.Values.Where(d => d["status"]?.GetValue<string>() == (status ?? "draft"))
                .OrderByDescending(d => d["updatedAt"]?.GetValue<string>()).Select(d => d.DeepClone()).ToList(),
            counts = new
            {
                draft = box.Drafts.Values.Count(d => d["status"]?.GetValue<string>() == "draft"),
                scheduled = box.Drafts.Values.Count(d => d["status"]?.GetValue<string>() == "scheduled"),
            },
        })));

        mail.MapGet("/drafts/{id}", (HttpRequest req, string id, string mailboxId) => WithBox(req, mailboxId, box =>
            box.Drafts.TryGetValue(id, out var d) ? Results.Json(d.DeepClone()) : Error(404, "draft_not_found")));

        mail.MapPut("/drafts/{id}", async (HttpRequest req, string id) =>
        {
            var body = await Body(req);
            return WithBox(req, body["mailboxId"]?.GetValue<string>(), box =>
            {
                var now = DateTimeOffset.UtcNow.ToString("O");
                JsonObject? old = null;
                if (id != "new" && !box.Drafts.TryGetValue(id, out old)) return Error(404, "draft_not_found");
                var draftId = id == "new" ? "d-" + Guid.NewGuid().ToString("N")[..12] : id;
                body["id"] = draftId;
                body["status"] = "draft";
                body["createdAt"] = old?["createdAt"]?.GetValue<string>() ?? now;
                body["updatedAt"] = now;
                box.Drafts[draftId] = body;
                return Results.Json(body.DeepClone());
            });
        });

        mail.MapDelete("/drafts/{id}", (HttpRequest req, string id, string mailboxId) => WithBox(req, mailboxId, box =>
            box.Drafts.Remove(id) ? Results.NoContent() : Error(404, "draft_not_found")));

        return app;
    }
}
