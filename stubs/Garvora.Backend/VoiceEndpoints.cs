// Stand-in for the product's voice assistant (POST /voice-assistant) and knowledge-base consultant
// (POST /admin/kb/ask, /admin/kb/collections/list), which can't be had here. No language model and
// no speech engine: a typed command is parsed by a few English patterns into the action the client
// runs, menu price changes are staged behind a confirm code and, when that code is said back, applied
// to the owner's menu canon (given the S3 endpoint: the order pipeline stand-in's MenuCanon.cs, the
// menus published again, as CanonEndpoints' item patch does) and the stand-in's own price table,
// a new item is asked for with an input form, a dish named to add
// comes back as the create action, and a question is answered from a small knowledge base held in
// memory, ranked by the words it shares with the question; the assistant's answer from it carries the
// entry's in-app link as a [label](app://…) marker. Spoken answers come as silent MP3 frames
// as long as the text would take to say.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Backend;

public static class VoiceEndpoints
{
    private sealed record Staged(string ItemId, string ItemName, double? Before, double After, DateTimeOffset Expires);
    private sealed record FormAsked(string SchemaHash, string Revision, DateTimeOffset Expires);
    private sealed record Article(string Collection, string DocId, string FileName, string Text, string LinkLabel, string Link);

    private static readonly Article[] Knowledge =
    [
        new("main", "kb-shift", "shifts.md", "To close a shift, open the cash register, press Close shift and print the Z report. The shift total is sent to the office.", "Shifts", "app://page/shifts"),
        new("main", "kb-refund", "refunds.md", "A refund is made from the paid order: open the order, press Refund, choose the items and confirm with the manager code.", "Orders", "app://page/orders"),
        new("main", "kb-stop", "stop-list.md", "A dish that ran out goes on the stop list: open the dish in the menu and switch on Stop list. Guests no longer see it.", "Menu", "app://page/menu"),
        new("hardware", "kb-printer", "printer.md", "If the receipt printer does not print, check the paper roll and the cover, then restart the LAN bridge and print a test page.", "Venue settings", "app://location-settings/general"),
    ];

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "to", "do", "does", "i", "how", "what", "is", "of", "on", "in", "my", "can", "and", "it", "we", "you",
    };

    /// <summary>Maps the routes; <paramref name="s3"/> holds the menu canon a confirmed change is applied to (CanonEndpoints.cs).</summary>
    public static WebApplication MapVoiceEndpoints(this WebApplication app, Uri? s3 = null)
    {
        var gate = new object();
        var staged = new Dictionary<string, Staged>(StringComparer.Ordinal);
        var prices = new Dictionary<string, double>(StringComparer.Ordinal);
        var forms = new Dictionary<string, FormAsked>(StringComparer.Ordinal);
        var created = new List<JsonObject>();

        // Any Authorization header that starts with "Bearer " and has at least one more character
        // passes. The token itself is never checked here, so an unknown token still gets answers;
        // only the canon write below looks up its owner.
        static bool SignedIn(HttpRequest req) =>
            req.Headers.Authorization.ToString() is { Length: > 7 } a && a.StartsWith("Bearer ", StringComparison.Ordinal);

        app.MapPost("/voice-assistant", async (HttpRequest req, JsonObject body) =>
        {
            if (!SignedIn(req)) return Results.StatusCode(401);
            // A change said back with its code is applied to the owner's menu canon, which the back office and the
            // till read (the menus published again), then to the price table here.
            if (body["inputReply"] is null && Match(@"^(?:confirm|подтверждаю)\s+([A-F0-9]{12})$", ((string?)body["transcript"])?.Trim() ?? "") is { } confirm)
            {
                Staged? s;
                lock (gate)
                    if (!staged.Remove(confirm[1], out s) || DateTimeOffset.UtcNow >= s.Expires)
                        return Results.Json(new JsonObject { ["action"] = "error", ["error"] = "That confirmation code is unknown or expired." });
                var token = req.Headers.Authorization.ToString()[7..].Trim();
                if (s3 is not null && CanonEndpoints.BrandOf(req) is { } brand && OrdersMonitorEndpoints.OwnerOf(token) is { } owner
                    && await CanonEndpoints.Canon(s3, brand, owner).PatchItemAsync(s.ItemId, new JsonObject { ["price"] = s.After }) is { } refused)
                    return Results.Json(new JsonObject { ["action"] = "error", ["error"] = $"The change was not applied ({refused})." });
                lock (gate) prices[s.ItemId] = s.After;
                return Results.Json(new JsonObject
                {
                    ["action"] = "explain",
                    ["answer"] = $"The price of {s.ItemName} is now {Num(s.After)}.",
                    ["mutationReceipt"] = new JsonObject
                    {
                        ["id"] = confirm[1], ["state"] = "applied", ["entity"] = "menu", ["targetId"] = s.ItemId,
                        ["changed"] = 1, ["changes"] = new JsonArray(Change(s.Before, s.After)),
                    },
                });
            }
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                if (body["inputReply"] is JsonObject reply) return Results.Json(Reply(reply));
                var text = ((string?)body["transcript"])?.Trim() ?? "";
                if (text.Length == 0)
                    return Results.Json(new JsonObject { ["action"] = "empty_input", ["error"] = "I didn't hear a command." });

                if (Match(@"^(?:cancel|отмена)\s+([A-F0-9]{12})$", text) is { } cancel)
                {
                    var known = staged.Remove(cancel[1]);
                    return Results.Json(new JsonObject
                    {
                        ["action"] = known ? "explain" : "error",
                        [known ? "answer" : "error"] = known ? "Cancelled." : "That confirmation code is unknown or expired.",
                    });
                }
                if (Match(@"^(?:set|change)\s+(?:the\s+)?price\s+of\s+(.+?)\s+to\s+(\d+(?:[.,]\d+)?)$", text) is { } price)
                {
                    var after = double.Parse(price[2].Replace(',', '.'), CultureInfo.InvariantCulture);
                    var found = Items(body).Where(i => ((string?)i["name"] ?? "").Contains(price[1], StringComparison.OrdinalIgnoreCase)).ToList();
                    if (found.Count == 0)
                        return Results.Json(new JsonObject { ["action"] = "error", ["error"] = $"There is no item called {price[1]}." });
                    if (found.Count > 1)
                        return Results.Json(new JsonObject
                        {
                            ["action"] = "update_price", ["newPrice"] = after, ["confirmation"] = "Which one?",
                            ["candidates"] = new JsonArray([.. found.Select(i => (JsonNode)new JsonObject
                            {
                                ["itemId"] = (string?)i["id"], ["itemName"] = (string?)i["name"], ["categoryName"] = (string?)i["categoryName"],
                            })]),
                        });
                    var item = found[0];
                    var id = (string)item["id"]!;
                    var before = prices.TryGetValue(id, out var p) ? p : (double?)item["price"];
                    var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
                    var expires = now.AddMinutes(5);
                    staged[code] = new Staged(id, (string)item["name"]!, before, after, expires);
                    return Results.Json(new JsonObject
                    {
                        ["action"] = "update_price", ["itemId"] = id, ["itemName"] = (string?)item["name"],
                        ["categoryName"] = (string?)item["categoryName"], ["categoryId"] = (string?)item["categoryId"], ["newPrice"] = after,
                        ["confirmation"] = $"Set the price of {item["name"]} to {Num(after)}? Say: confirm {code}",
                        ["preview"] = new JsonObject
                        {
                            ["confirmCode"] = code, ["changes"] = new JsonArray(Change(before, after)), ["totalChanges"] = 1,
                            ["expiresAt"] = expires.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), ["writesEnabled"] = true,
                        },
                    });
                }
                if (Match(@"^(?:add|create)\s+(?:a\s+)?new\s+item$", text) is not null)
                {
                    if ((int?)body["inputForms"] is not >= 1)
                        return Results.Json(new JsonObject { ["action"] = "feature_not_available", ["error"] = "Add the item in the menu editor." });
                    var requestId = "req-" + Guid.NewGuid().ToString("N")[..12];
                    // The schema hash is the same fixed digest of the operation name for every
                    // form. The revision only counts the items created so far, so two forms opened
                    // before either is filled in carry the same revision.
                    var form = new FormAsked("sha256:" + Convert.ToHexStringLower(SHA256.HashData("menu.create-item/1"u8)),
                        "rev-" + created.Count, now.AddMinutes(10));
                    forms[requestId] = form;
                    return Results.Json(new JsonObject { ["action"] = "explain", ["answer"] = "Fill in the new item.", ["inputRequest"] = Request(requestId, form) });
                }
                // A dish named to add: the client creates it, asking for the category when the command names none.
                if (Match(@"^(?:add|create)\s+(?:a\s+)?(?:dish\s+)?(.+)$", text) is { } dish)
                    return Results.Json(new JsonObject
                    {
                        ["action"] = "create_menu_item", ["newItemName"] = dish[1], ["confirmation"] = $"Add {dish[1]}?",
                    });
                if (Match(@"^open\s+(?:the\s+)?orders$", text) is not null)
                    return Results.Json(new JsonObject { ["action"] = "open_orders", ["confirmation"] = "Opening orders." });
                // A question the knowledge base answers: its text, with the entry's link.
                if (Best(Knowledge, text) is { } article)
                    return Results.Json(new JsonObject { ["action"] = "explain", ["answer"] = $"{article.Text} [{article.LinkLabel}]({article.Link})" });
                return Results.Json(new JsonObject { ["action"] = "unknown", ["error"] = "I can't do that yet." });
            }

            // The filled-in form: refused fields send the same form back with its issues and the
            // values kept; a good one adds the item.
            JsonObject Reply(JsonObject reply)
            {
                var id = (string?)reply["requestId"] ?? "";
                if (!forms.TryGetValue(id, out var form) || (string?)reply["schemaHash"] != form.SchemaHash
                    || (string?)reply["contextRevision"] != form.Revision || DateTimeOffset.UtcNow >= form.Expires)
                    return new JsonObject { ["action"] = "error", ["error"] = "That form is no longer open." };
                var values = reply["values"] as JsonObject ?? [];
                var name = ((string?)values["name"])?.Trim() ?? "";
                var priceText = values["price"]?.ToString() ?? "";
                var issues = new JsonArray();
                if (name.Length == 0) issues.Add(new JsonObject { ["code"] = "missing_required", ["field"] = "name" });
                if (!double.TryParse(priceText, NumberStyles.Float, CultureInfo.InvariantCulture, out var price) || price <= 0)
                    issues.Add(new JsonObject { ["code"] = "invalid_value", ["field"] = "price" });
                if (issues.Count > 0)
                    return new JsonObject
                    {
                        ["action"] = "clarify", ["answer"] = "Please check the fields.", ["inputRequest"] = Request(id, form),
                        ["inputIssues"] = issues, ["inputKeep"] = values.DeepClone(),
                    };
                forms.Remove(id);
                var itemId = "item-" + Guid.NewGuid().ToString("N")[..8];
                // Items created through the form exist only in this process's memory, are lost
                // when it stops and are never written to the menu canon. Items() appends them to
                // the client's menu, so later price commands can find them.
                created.Add(new JsonObject { ["id"] = itemId, ["name"] = name, ["price"] = price });
                return new JsonObject
                {
                    ["action"] = "explain", ["answer"] = $"Added {name} at {Num(price)}.",
                    ["mutationReceipt"] = new JsonObject { ["id"] = itemId, ["state"] = "applied", ["entity"] = "menu", ["targetId"] = itemId, ["changed"] = 1 },
                };
            }

            // The menu the client sent, plus the items added here.
            IEnumerable<JsonObject> Items(JsonObject body) =>
                (body["menuData"] as JsonArray ?? []).OfType<JsonObject>()
                    .SelectMany(c => (c["items"] as JsonArray ?? []).OfType<JsonObject>().Select(i => new JsonObject
                    {
                        ["id"] = (string?)i["id"], ["name"] = (string?)i["name"], ["price"] = (double?)i["price"],
                        ["categoryId"] = (string?)c["id"], ["categoryName"] = (string?)c["name"],
                    }))
                    .Concat(created.Select(i => (JsonObject)i.DeepClone()));
        });

        app.MapPost("/admin/kb/collections/list", (HttpRequest req) => SignedIn(req)
            ? Results.Json(new JsonObject
            {
                ["collections"] = new JsonArray(new JsonObject { ["id"] = "main", ["name"] = "Main" }, new JsonObject { ["id"] = "hardware", ["name"] = "Hardware" }),
            })
            : Results.StatusCode(401));

        app.MapPost("/admin/kb/ask", (HttpRequest req, JsonObject body) =>
        {
            if (!SignedIn(req)) return Results.StatusCode(401);
            var question = ((string?)body["question"])?.Trim() ?? "";
            // No speech engine here to transcribe a recorded question.
            if (question.Length == 0 && body["audio"] is JsonObject)
                return Results.Json(new JsonObject { ["error"] = "no_speech", ["message"] = "Type the question instead." }, statusCode: 422);
            if (question.Length == 0) return Results.Json(new JsonObject { ["error"] = "question_required" }, statusCode: 400);
            var collection = (string?)body["collectionId"] ?? "main";
            var words = Words(question);
            var best = Ranked(Knowledge.Where(a => a.Collection == collection), words).FirstOrDefault();
            var answer = best.Article?.Text ?? "I couldn't find that in the knowledge base.";
            var result = new JsonObject
            {
                ["answer"] = answer,
                ["found"] = best.Article is not null,
                ["chatId"] = (string?)body["chatId"] ?? "chat-" + Guid.NewGuid().ToString("N")[..10],
                ["lang"] = (string?)body["lang"] ?? "en",
                ["sources"] = best.Article is { } a
                    ? new JsonArray(new JsonObject
                    {
                        ["docId"] = a.DocId, ["fileName"] = a.FileName, ["chunkId"] = a.DocId + "#0",
                        ["snippet"] = a.Text.Length > 80 ? a.Text[..80] : a.Text, ["score"] = best.Score / (double)words.Count,
                    })
                    : new JsonArray(),
            };
            if ((bool?)body["tts"] == true)
            {
                result["ttsMp3B64"] = Convert.ToBase64String(SilentMp3(answer));
                result["ttsMime"] = "audio/mpeg";
            }
            return Results.Json(result);
        });
        return app;
    }

    private static JsonObject Request(string requestId, FormAsked form) => new()
    {
        ["type"] = "input_request", ["version"] = 1, ["next"] = "preview", ["requestId"] = requestId,
        ["operationId"] = "menu.create-item", ["operationVersion"] = "1", ["schemaHash"] = form.SchemaHash,
        ["contextRevision"] = form.Revision,
        ["expiresAt"] = form.Expires.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        ["fields"] = new JsonArray(
            new JsonObject { ["name"] = "name", ["labelRef"] = "ui-operations.field.name", ["control"] = "text", ["required"] = true },
            new JsonObject { ["name"] = "price", ["labelRef"] = "ui-operations.field.price", ["control"] = "number", ["scale"] = 2, ["required"] = true }),
    };

    private static JsonObject Change(double? before, double after) => new()
    {
        ["targetId"] = "primary", ["field"] = "price", ["before"] = before, ["beforeMissing"] = before is null, ["after"] = after,
    };

    // The captured groups, [0] the whole text; null when the pattern does not match.
    private static string[]? Match(string pattern, string text) =>
        Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) is { Success: true } m
            ? [.. m.Groups.Cast<Group>().Select(g => g.Value)]
            : null;

    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    // The entries sharing words with the question, the most shared first.
    private static IEnumerable<(Article Article, int Score)> Ranked(IEnumerable<Article> articles, HashSet<string> words) =>
        articles.Select(a => (Article: a, Score: Words(a.Text).Intersect(words).Count()))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score);

    private static Article? Best(IEnumerable<Article> articles, string question) =>
        Ranked(articles, Words(question)).Select(x => x.Article).FirstOrDefault();

    private static HashSet<string> Words(string text) =>
        new(Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 1 && !StopWords.Contains(w)));

    // MPEG-1 Layer III frames of silence (128 kbit/s, 44.1 kHz, mono): about a third of a second a word.
    private static byte[] SilentMp3(string text)
    {
        const int frameLength = 417;
        var frames = Math.Max(1, text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length * 12);
        var bytes = new byte[frames * frameLength];
        for (var i = 0; i < frames; i++)
        {
            var at = i * frameLength;
            bytes[at] = 0xFF; bytes[at + 1] = 0xFB; bytes[at + 2] = 0x90; bytes[at + 3] = 0xC4;
        }
        return bytes;
    }
}
