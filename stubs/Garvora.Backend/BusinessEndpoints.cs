// Stand-in for the back-office admin API the owner's Business part calls, which can't be had here:
// the store pause switch, refunds (handed to the order pipeline stand-in's finance build), staff (and the caller's own
// staff record, /admin/staff/me), cash
// shifts (open, close, current, list, open_shifts) beside the shift task board on /cash-shift, the
// leads the storefront leaves (site forms, popups, contact messages, posted as the guest's page posts
// them at /commerce/{forms|engagement|contact}) and their in-work claims, and the photo-enhance
// service (a job queued for the render time GARVORA_STANDIN_ENHANCE_RENDER_MS names, at once without it,
// cancelled while queued; an applied version reverted to the one in the card before it), each kept per
// owner in memory and doing the work the calls ask for. A caller is named by
// its id token's claims (read, not verified), sent raw or as a bearer.
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

/// <summary>
/// Every route keeps its records in dictionaries and lists held by this mapping method, keyed by
/// the caller's owner (its custom:ownerId claim, else its sub) joined by "/" with location, order
/// or photo parts, and every read or write of them happens under the one gate lock taken from
/// StaffBook, which also supplies the staff lists. Stored objects are handed out only as deep
/// clones, so no reply shares nodes with the kept state. Enhance jobs advance lazily: each read of
/// a job passes it through Settled, which marks a queued job ready with its single version once its
/// render deadline in rendering has passed, and Ended drops it from that map. Apply and revert both
/// require the caller's expected photo revision to equal the current r-number, then raise it by one
/// and record in applies which version the card held before, so a revert can put it back. Business
/// routes report errors as a flat error string, and photo-enhance routes as an error object with a
/// code.
/// </summary>
public static class BusinessEndpoints
{
    public static WebApplication MapBusinessEndpoints(this WebApplication app)
    {
        var gate = StaffBook.Of(app).Gate;
        var pauses = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        // ---- store pause: one state per owner and location
        app.MapGet("/admin/integrations/pause", (HttpRequest req, string locationId) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            lock (gate)
                return Results.Json(pauses.TryGetValue(owner + "/" + locationId, out var s) ? s : new JsonObject { ["paused"] = false });
        });
        app.MapPost("/admin/integrations/pause", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            var mode = Str(body, "mode") ?? "open";
            var paused = mode != "open";
            var until = Str(body, "until") ?? (body["minutes"] is JsonValue m
                ? DateTimeOffset.UtcNow.AddMinutes(m.GetValue<double>()).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") : null);
            var state = new JsonObject
            {
                ["paused"] = paused, ["mode"] = mode, ["until"] = paused ? until : null,
                ["extraPrepMinutes"] = body["extraPrepMinutes"]?.DeepClone() ?? 0,
                ["scope"] = body["scope"] is JsonArray a ? a.DeepClone() : new JsonArray("all"),
                ["reason"] = body["reason"]?.DeepClone(), ["setBy"] = owner, ["setAt"] = DateTimeOffset.UtcNow.ToString("O"),
            };
            lock (gate) pauses[owner + "/" + Str(body, "locationId")] = state;
            return Results.Json(state);
        });

        // ---- refunds: one ledger per order; an operation id sent again is answered as a duplicate
        var refunds = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        app.MapPost("/admin/payments/refund", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            var amount = body["amountMinor"] is JsonValue a ? a.GetValue<long>() : 0;
            if (amount <= 0) return Error(400, "nothing_to_refund");
            var key = owner + "/" + Str(body, "domain") + "/" + Str(body, "orderId");
            lock (gate)
            {
                var ledger = refunds.TryGetValue(key, out var l) ? l : refunds[key] = [];
                var same = ledger.FirstOrDefault(r => Str(r, "opId") == Str(body, "opId"));
                if (same is not null) return Results.Json(new JsonObject { ["refund"] = same.DeepClone(), ["duplicate"] = true });
                var refund = new JsonObject
                {
                    ["opId"] = Str(body, "opId"), ["amountMinor"] = amount, ["status"] = "completed",
                    ["reason"] = body["reason"]?.DeepClone(), ["refundedMinor"] = ledger.Sum(r => r["amountMinor"]!.GetValue<long>()) + amount,
                    ["locationId"] = Str(body, "locationId"), ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                };
                ledger.Add(refund);
                return Results.Json(new JsonObject { ["refund"] = refund.DeepClone() });
            }
        });
        // The owner's refunds, handed to the order pipeline stand-in for the finance analytics (AnalyticsMirror.cs).
        app.MapGet("/admin/payments/refunds/{owner}", (string owner) =>
        {
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["refunds"] = new JsonArray([.. refunds.Where(kv => kv.Key.StartsWith(owner + "/", StringComparison.Ordinal))
                        .SelectMany(kv => kv.Value).Select(r => (JsonNode?)r.DeepClone())]),
                });
        });

        // ---- staff: the owner's employees; an invite hands out a one-time login
        var staff = StaffBook.Of(app).Staff;
        app.MapGet("/admin/staff", (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            lock (gate) return Results.Json(new JsonObject { ["employees"] = new JsonArray([.. StaffOf(staff, owner).Select(e => e.DeepClone())]) });
        });
        app.MapPost("/admin/staff", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            var email = Str(body, "email");
            lock (gate)
            {
                var list = StaffOf(staff, owner);
                if (email is not null && list.Any(e => Str(e, "email") == email)) return Error(409, "email_already_employee");
                var now = DateTimeOffset.UtcNow.ToString("O");
                var employee = new JsonObject
                {
                    ["sub"] = Guid.NewGuid().ToString(), ["email"] = email, ["name"] = Str(body, "name"), ["role"] = Str(body, "role"),
                    ["hasLogin"] = body["hasLogin"]?.GetValue<bool>() ?? true, ["active"] = true, ["createdAt"] = now, ["updatedAt"] = now,
                    ["roleId"] = body["roleId"]?.DeepClone(), ["locationIds"] = body["locationIds"]?.DeepClone(),
                };
                list.Add(employee);
                return Results.Json(new JsonObject { ["employee"] = employee.DeepClone() });
            }
        });
        // The caller as the staff API sees it: an employee of some owner, with its role and locations, or an owner.
        // An employee signed in on the user pool is known by its record's sub or, having its own there, by its email.
        app.MapGet("/admin/staff/me", (HttpRequest req) =>
        {
            if (Claim(req, "sub") is not { } sub) return Error(401, "auth_required");
            var email = Claim(req, "email");
            lock (gate)
                return Results.Json(staff.Values.SelectMany(l => l).FirstOrDefault(e => Str(e, "sub") == sub || email is not null && Str(e, "email") == email) is { } me
                    ? new JsonObject
                    {
                        ["isEmployee"] = true, ["role"] = Str(me, "role"), ["roleId"] = me["roleId"]?.DeepClone(),
                        ["locationIds"] = me["locationIds"]?.DeepClone(),
                    }
                    : new JsonObject { ["isEmployee"] = false, ["role"] = "owner" });
        });
        app.MapPut("/admin/staff/{sub}", async (HttpRequest req, string sub) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            lock (gate)
            {
                if (StaffOf(staff, owner).FirstOrDefault(e => Str(e, "sub") == sub) is not { } employee) return Error(404, "not_found");
                foreach (var key in new[] { "name", "role", "active" })
                    if (body[key] is { } v) employee[key] = v.DeepClone();
                employee["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
                return Results.Json(new JsonObject { ["employee"] = employee.DeepClone() });
            }
        });
        app.MapDelete("/admin/staff/{sub}", (HttpRequest req, string sub) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            lock (gate)
                return StaffOf(staff, owner).RemoveAll(e => Str(e, "sub") == sub) > 0 ? Results.Json(new JsonObject()) : Error(404, "not_found");
        });
        app.MapPost("/admin/staff/{sub}/invite", (HttpRequest req, string sub) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            lock (gate)
            {
                if (StaffOf(staff, owner).FirstOrDefault(e => Str(e, "sub") == sub) is not { } employee) return Error(404, "not_found");
                if (Str(employee, "email") is not { } email) return Error(400, "no_login");
                var password = Convert.ToBase64String(Guid.NewGuid().ToByteArray())[..12];
                employee["invitedAt"] = DateTimeOffset.UtcNow.ToString("O");
                return Results.Json(new JsonObject
                {
                    ["sentTo"] = email, ["delivery"] = "manual",
                    ["invite"] = new JsonObject { ["url"] = $"https://{req.Host}/invite/{sub}", ["login"] = email, ["tempPassword"] = password },
                });
            }
        });

        // ---- /cash-shift: the cash shifts a cashier opens and closes at a location, and beside them the
        // shift task board, one board per owner and location
        var boards = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var cashShifts = new List<JsonObject>();
        app.MapPost("/cash-shift", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            var location = Str(body, "locationId") ?? "";
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            lock (gate)
            {
                var atLocation = cashShifts.Where(c => Str(c, "ownerUid") == owner && Str(c, "locationId") == location).ToList();
                var sub = Claim(req, "sub");
                var mine = atLocation.LastOrDefault(c => Str(c, "status") == "open" && Str((JsonObject)c["cashier"]!, "sub") == sub);
                JsonArray Rows(IEnumerable<JsonObject> rows) => new([.. rows.Select(r => r.DeepClone())]);
                switch (Str(body, "action"))
                {
                    case "open_shifts":
                        return Results.Json(new JsonObject { ["shifts"] = Rows(atLocation.Where(c => Str(c, "status") == "open")) });
                    case "list":
                        return Results.Json(new JsonObject { ["shifts"] = Rows(atLocation.AsEnumerable().Reverse()
                            .Where(c => Str(body, "cashierSub") is not { } who || Str((JsonObject)c["cashier"]!, "sub") == who)
                            .Take(body["limit"]?.GetValue<int>() ?? int.MaxValue)) });
                    case "current":
                        return Results.Json(new JsonObject { ["shift"] = mine?.DeepClone() });
                    case "open":
                        if (mine is not null) return Error(409, "shift_already_open");
                        var opened = new JsonObject
                        {
                            ["id"] = "cs" + Guid.NewGuid().ToString("N")[..10], ["locationId"] = location, ["ownerUid"] = owner,
                            ["cashier"] = new JsonObject { ["sub"] = sub, ["name"] = Claim(req, "name") ?? Claim(req, "email") },
                            ["status"] = "open", ["openedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                            ["openingFloat"] = body["openingFloat"]?.DeepClone() ?? 0, ["openNote"] = body["note"]?.DeepClone(),
                            ["movements"] = new JsonArray(),
                        };
                        cashShifts.Add(opened);
                        return Results.Json(new JsonObject { ["shift"] = opened.DeepClone() });
                    case "close":
                        if (atLocation.FirstOrDefault(c => Str(c, "id") == Str(body, "shiftId")) is not { } closing) return Error(404, "shift_not_found");
                        if (Str(closing, "status") != "open") return Error(409, "shift_closed");
                        closing["status"] = "closed";
                        closing["closedAt"] = DateTimeOffset.UtcNow.ToString("O");
                        closing["countedCash"] = body["countedCash"]?.DeepClone();
                        closing["closeNote"] = body["note"]?.DeepClone();
                        return Results.Json(new JsonObject { ["shift"] = closing.DeepClone() });
                }
                var board = boards.TryGetValue(owner + "/" + location, out var b) ? b : boards[owner + "/" + location] = new JsonObject
                {
                    ["schemaVersion"] = 1, ["locationId"] = location, ["updatedAt"] = now, ["tags"] = new JsonArray(), ["tasks"] = new JsonArray(),
                };
                var tasks = board["tasks"]!.AsArray();
                JsonObject? Task(string? id) => tasks.OfType<JsonObject>().FirstOrDefault(t => Str(t, "id") == id);
                switch (Str(body, "action"))
                {
                    case "tasks_get": break;
                    case "task_add":
                        if (body["task"] is not JsonObject add || string.IsNullOrWhiteSpace(Str(add, "title"))) return Error(400, "title_required");
                        var task = (JsonObject)add.DeepClone();
                        task["id"] = "t" + Guid.NewGuid().ToString("N")[..10];
                        task["sortOrder"] = tasks.Count;
                        task["createdBy"] = new JsonObject { ["sub"] = owner, ["name"] = "" };
                        task["createdAt"] = now;
                        task["updatedAt"] = now;
                        tasks.Add(task);
                        break;
                    case "task_update":
                        if (Task(Str(body, "taskId")) is not { } cur) return Error(404, "task_not_found");
                        foreach (var (k, v) in body["patch"] as JsonObject ?? []) cur[k] = v?.DeepClone();
                        if (Str(cur, "status") == "done" && cur["doneBy"] is null)
                        {
                            cur["doneBy"] = new JsonObject { ["sub"] = owner, ["name"] = "" };
                            cur["doneAt"] = now;
                        }
                        cur["updatedAt"] = now;
                        break;
                    case "task_delete":
                        if (Task(Str(body, "taskId")) is not { } gone) return Error(404, "task_not_found");
                        tasks.Remove(gone);
                        break;
                    case "tags_save":
                        board["tags"] = body["tags"]?.DeepClone() ?? new JsonArray();
                        break;
                    default: return Error(400, "unknown_action");
                }
                board["updatedAt"] = now;
                return Results.Json(new JsonObject { ["board"] = board.DeepClone() });
            }
        });

        // ---- leads: what the storefront's site forms, popups and contact page leave for a location
        // (POST /commerce/{forms|engagement|contact} {ownerId, locationId, …}, as the guest's page posts it),
        // listed to the owner; the in-work claims on them, one holder per key
        var leads = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        var claims = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        List<JsonObject> LeadsOf(string owner, string kind, string? location) =>
            leads.TryGetValue($"{owner}/{location}/{kind}", out var l) ? l : leads[$"{owner}/{location}/{kind}"] = [];
        JsonArray Listed(IEnumerable<JsonObject> rows) => new([.. rows.Select(r => r.DeepClone())]);
        app.MapPost("/commerce/{kind}", async (string kind, HttpRequest req) =>
        {
            if (kind is not ("forms" or "engagement" or "contact")) return Error(404, "not_found");
            var body = await BodyAsync(req);
            if (Str(body, "ownerId") is not { } owner || Str(body, "locationId") is not { } location) return Error(400, "location_required");
            body["id"] = "l" + Guid.NewGuid().ToString("N")[..12];
            body["createdAt"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            lock (gate) LeadsOf(owner, kind, location).Add(body);
            return Results.Json(new JsonObject { ["id"] = body["id"]!.DeepClone() });
        });
        app.MapPost("/admin/commerce/forms/list", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            var sources = (body["sources"] as JsonArray)?.Select(n => n?.GetValue<string>()).ToHashSet();
            lock (gate)
                return Results.Json(new JsonObject { ["submissions"] = Listed(LeadsOf(owner, "forms", Str(body, "locationId"))
                    .Where(f => sources is null || sources.Contains(Str(f, "source") ?? "storefront"))) });
        });
        app.MapGet("/admin/commerce/engagement/leads", (HttpRequest req, string locationId, int days, int limit) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            var since = DateTimeOffset.UtcNow.AddDays(-days).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            lock (gate)
                return Results.Json(new JsonObject { ["leads"] = Listed(LeadsOf(owner, "engagement", locationId)
                    .Where(l => string.CompareOrdinal(Str(l, "createdAt"), since) >= 0).TakeLast(limit)) });
        });
        app.MapPost("/admin/commerce/contact/list", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            lock (gate) return Results.Json(new JsonObject { ["messages"] = Listed(LeadsOf(owner, "contact", Str(body, "locationId"))) });
        });
        JsonObject ClaimsOf(string owner, string location) =>
            claims.TryGetValue(owner + "/" + location, out var c) ? c : claims[owner + "/" + location] = [];
        app.MapGet("/admin/work-chat/ops-claims/{locationId}", (HttpRequest req, string locationId) =>
        {
            if (Owner(req) is not { } owner) return Error(401, "auth_required");
            lock (gate) return Results.Json(new JsonObject { ["claims"] = ClaimsOf(owner, locationId).DeepClone() });
        });
        app.MapPost("/admin/work-chat/ops-claims/{locationId}", async (HttpRequest req, string locationId) =>
        {
            if (Owner(req) is not { } owner || Claim(req, "sub") is not { } sub) return Error(401, "auth_required");
            var body = await BodyAsync(req);
            if (Str(body, "key") is not { Length: > 0 } key) return Error(400, "key_required");
            var force = body["force"]?.GetValue<bool>() == true;
            lock (gate)
            {
                var held = ClaimsOf(owner, locationId);
                if (held[key] is JsonObject other && Str(other, "sub") != sub && !force) return Error(409, "claimed_by_other");
                if (Str(body, "action") == "release") held.Remove(key);
                else held[key] = new JsonObject
                {
                    ["sub"] = sub, ["name"] = Claim(req, "name") ?? Claim(req, "email") ?? "",
                    ["at"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), ["note"] = body["note"]?.DeepClone(),
                };
                return Results.Json(new JsonObject { ["claims"] = held.DeepClone() });
            }
        });

        // ---- photo enhance: the quote fixes the plan and its price, a job renders (queued for the render time)
        // into one new version, and applying a version puts it in the card under a new photo revision
        var quotes = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var jobs = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var revisions = new Dictionary<string, string>(StringComparer.Ordinal);
        // Job id → when its render is done; photo → the version in its card; apply id → the photo and the version before it.
        var rendering = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        var inCard = new Dictionary<string, string>(StringComparer.Ordinal);
        var applies = new Dictionary<string, (string Key, JsonNode? Photo, string Before)>(StringComparer.Ordinal);
        // A queued job whose render time has passed is ready with its one version.
        JsonObject Settled(JsonObject job)
        {
            var id = Str(job, "jobId")!;
            if (!rendering.TryGetValue(id, out var done) || done > DateTimeOffset.UtcNow) return job;
            job["results"] = new JsonArray(new JsonObject { ["versionId"] = "v-" + id, ["quality"] = "ok" });
            return Ended(job, "ready", "done");
        }
        // The job's render over, in the state it ended.
        JsonObject Ended(JsonObject job, string state, string stage)
        {
            rendering.Remove(Str(job, "jobId")!);
            var at = DateTimeOffset.UtcNow.ToString("O");
            job["state"] = state;
            job["stage"] = stage;
            job["updatedAt"] = at;
            job["completedAt"] = at;
            return job;
        }
        string PhotoKey(string owner, JsonNode? p) =>
            $"{owner}/{p?["subjectKind"]}:{p?["subjectId"]}:{p?["photoId"]}:{p?["locationId"]}";
        IResult PeError(int status, string code) =>
            Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code } }, statusCode: status);
        app.MapGet("/photo-enhance/capabilities", (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            var q = req.Query;
            var photo = new JsonObject { ["subjectKind"] = q["subjectKind"].ToString(), ["subjectId"] = q["subjectId"].ToString(),
                ["photoId"] = q["photoId"].ToString(), ["locationId"] = q["locationId"].Count > 0 ? q["locationId"].ToString() : null };
            var ops = new JsonArray();
            foreach (var id in new[] { "auto", "light", "detail", "appeal", "tidy", "bg_white", "bg_transparent", "bg_blur", "upscale" })
                ops.Add(new JsonObject { ["id"] = id, ["available"] = true, ["billing"] = "paid" });
            foreach (var id in new[] { "frame", "rotate", "logo_prepare" })
                ops.Add(new JsonObject { ["id"] = id, ["available"] = true, ["billing"] = "free" });
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["photoKind"] = q["photoKind"].Count > 0 ? q["photoKind"].ToString() : "food", ["primary"] = "auto", ["operations"] = ops,
                    ["photoRevision"] = revisions.GetValueOrDefault(PhotoKey(owner, photo), "r0"), ["feature"] = "on", ["canSpend"] = true,
                    ["storageMode"] = "standard",
                });
        });
        app.MapPost("/photo-enhance/quotes", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            var body = await BodyAsync(req);
            if (body["operations"] is not JsonArray { Count: > 0 } ops) return PeError(400, "invalid_request");
            var quote = new JsonObject
            {
                ["quoteId"] = "q" + Guid.NewGuid().ToString("N")[..12],
                ["bodyHash"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(body.ToJsonString())))[..32],
                ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(10).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                ["price"] = new JsonObject { ["charged"] = new JsonObject { ["usdMicros"] = 40_000L * ops.Count } },
            };
            lock (gate) quotes[owner + "/" + quote["quoteId"]] = new JsonObject { ["quote"] = quote.DeepClone(), ["request"] = body };
            return Results.Json(quote);
        });
        app.MapPost("/photo-enhance/jobs", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            var body = await BodyAsync(req);
            lock (gate)
            {
                if (jobs.Values.FirstOrDefault(j => Str(j, "owner") == owner && Str(j, "requestId") == Str(body, "requestId")) is { } same)
                    return Results.Json(Public(Settled(same)));
                if (!quotes.TryGetValue(owner + "/" + Str(body, "quoteId"), out var held)) return PeError(404, "quote_expired");
                var quote = held["quote"]!;
                if (Str(quote.AsObject(), "bodyHash") != Str(body, "bodyHash")) return PeError(409, "idempotency_conflict");
                if (DateTimeOffset.Parse(quote["expiresAt"]!.GetValue<string>()) < DateTimeOffset.UtcNow) return PeError(410, "quote_expired");
                var request = held["request"]!;
                var now = DateTimeOffset.UtcNow.ToString("O");
                var jobId = "j" + Guid.NewGuid().ToString("N")[..12];
                var job = new JsonObject
                {
                    ["owner"] = owner, ["jobId"] = jobId, ["requestId"] = Str(body, "requestId"), ["kind"] = "enhance", ["state"] = "queued",
                    ["stage"] = "queued", ["photo"] = request["photo"]?.DeepClone(), ["photoKind"] = request["photoKind"]?.DeepClone(),
                    ["operations"] = request["operations"]?.DeepClone(), ["createdAt"] = now, ["updatedAt"] = now,
                    ["price"] = quote["price"]!.DeepClone(), ["results"] = new JsonArray(),
                };
                jobs[jobId] = job;
                rendering[jobId] = DateTimeOffset.UtcNow.AddMilliseconds(
                    int.TryParse(Environment.GetEnvironmentVariable("GARVORA_STANDIN_ENHANCE_RENDER_MS"), out var renderMs) ? renderMs : 0);
                Settled(job);
                quotes.Remove(owner + "/" + Str(body, "quoteId"));
                return Results.Json(Public(job));
            }
        });
        app.MapGet("/photo-enhance/jobs/{jobId}", (HttpRequest req, string jobId) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            lock (gate)
                return jobs.TryGetValue(jobId, out var job) && Str(job, "owner") == owner ? Results.Json(Public(Settled(job))) : PeError(404, "photo_not_found");
        });
        app.MapPost("/photo-enhance/jobs/{jobId}/cancel", (HttpRequest req, string jobId) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            lock (gate)
            {
                if (!jobs.TryGetValue(jobId, out var job) || Str(job, "owner") != owner) return PeError(404, "photo_not_found");
                if (Str(Settled(job), "state") != "queued") return PeError(409, "cancel_window_passed");
                return Results.Json(Public(Ended(job, "canceled", "canceled")));
            }
        });
        app.MapGet("/photo-enhance/jobs", (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            var subject = req.Query["subjectId"].ToString();
            lock (gate)
                return Results.Json(new JsonObject { ["jobs"] = new JsonArray([.. jobs.Values
                    .Where(j => Str(j, "owner") == owner && (subject.Length == 0 || j["photo"]?["subjectId"]?.GetValue<string>() == subject))
                    .Select(j => Public(Settled(j)))]) });
        });
        app.MapGet("/photo-enhance/history", (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            var subject = req.Query["subjectId"].ToString();
            lock (gate)
            {
                var versions = jobs.Values.Where(j => Str(j, "owner") == owner && j["photo"]?["subjectId"]?.GetValue<string>() == subject)
                    .SelectMany(j => Settled(j)["results"]!.AsArray()).Select(v => v!.DeepClone());
                return Results.Json(new JsonObject { ["versions"] = new JsonArray([.. versions]) });
            }
        });
        app.MapPost("/photo-enhance/apply", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            var body = await BodyAsync(req);
            var key = PhotoKey(owner, body["photo"]);
            lock (gate)
            {
                var current = revisions.GetValueOrDefault(key, "r0");
                if (Str(body, "expectedPhotoRevision") != current) return PeError(409, "photo_changed_elsewhere");
                var versionId = Str(body, "versionId");
                if (versionId != "original" && !jobs.Values.Any(j => Str(j, "owner") == owner
                        && j["results"]!.AsArray().Any(v => v?["versionId"]?.GetValue<string>() == versionId)))
                    return PeError(404, "photo_not_found");
                var next = "r" + (int.Parse(current[1..]) + 1);
                revisions[key] = next;
                applies[owner + "/" + Str(body, "applyId")] = (key, body["photo"]?.DeepClone(), inCard.GetValueOrDefault(key, "original"));
                inCard[key] = versionId!;
                return Results.Json(new JsonObject
                {
                    ["applyId"] = Str(body, "applyId"), ["photo"] = body["photo"]?.DeepClone(), ["versionId"] = versionId,
                    ["photoRevision"] = next, ["appliedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                });
            }
        });
        app.MapPost("/photo-enhance/revert", async (HttpRequest req) =>
        {
            if (Owner(req) is not { } owner) return PeError(401, "unauthorized");
            var body = await BodyAsync(req);
            lock (gate)
            {
                if (!applies.TryGetValue(owner + "/" + Str(body, "applyId"), out var applied)) return PeError(404, "photo_not_found");
                var current = revisions.GetValueOrDefault(applied.Key, "r0");
                if (Str(body, "expectedPhotoRevision") != current) return PeError(409, "photo_changed_elsewhere");
                var next = "r" + (int.Parse(current[1..]) + 1);
                revisions[applied.Key] = next;
                inCard[applied.Key] = applied.Before;
                applies.Remove(owner + "/" + Str(body, "applyId"));
                return Results.Json(new JsonObject
                {
                    ["applyId"] = Str(body, "revertId"), ["photo"] = applied.Photo?.DeepClone(), ["versionId"] = applied.Before,
                    ["photoRevision"] = next, ["appliedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                });
            }
        });
        return app;
    }

    /// <summary>A stored job as the service shows it (without the owner it is kept under).</summary>
    private static JsonObject Public(JsonObject job)
    {
        var copy = (JsonObject)job.DeepClone();
        copy.Remove("owner");
        return copy;
    }

    private static List<JsonObject> StaffOf(Dictionary<string, List<JsonObject>> staff, string owner) =>
        staff.TryGetValue(owner, out var l) ? l : staff[owner] = [];

    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static async Task<JsonObject> BodyAsync(HttpRequest req) =>
        await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject();

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    /// <summary>The owner the caller acts for: its ownerId claim, else its own sub.</summary>
    private static string? Owner(HttpRequest req) => Claim(req, "custom:ownerId") ?? Claim(req, "sub");

    /// <summary>One claim of the caller's id token, sent raw or as a bearer.</summary>
    private static string? Claim(HttpRequest req, string name)
    {
        var header = req.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : header.Trim();
        return token.Split('.').Length == 3 && PosServiceEndpoints.ClaimsOf(token)?[name] is JsonValue v && v.TryGetValue(out string? value)
            ? value : null;
    }
}
