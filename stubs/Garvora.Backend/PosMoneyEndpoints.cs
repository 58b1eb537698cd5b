// Stand-in for the product's own HTTP backend: the staff-backend calls of the till (019 Pos, Money), which
// can't be had here. Cash movements, a refund paid back by card or cash, and the open shift's X report on POST /cash-shift (actions movement, refund, x_report; the other actions go on to the
// endpoint that maps /cash-shift, and the shifts it answers carry their movements, a closed one its Z report; a close
// under the location's count policy (countPolicy set; the tolerance and reasons of the profile's cashCountPolicy, read
// from the brand's data bucket on the S3 endpoint the stand-in is given) whose count is further from the expected cash
// than the tolerance is refused 409 shift_recount_required the first time, the attempt then shown on the shift as its
// closeAttempt, and after it shift_reason_required with the reasons until a note comes with it; a till
// station's signed command, wire v 2, is taken as the command its payload's doc carries, a shift the station opened
// named by its open's operation until the station knows its id); on POST /receipts the
// refunds (of a recorded sale, or without a receipt; their rows and total negative), the tax-free form (action taxFree, issue / void)
// the network lookup of the owner's sales at other locations (action networkLookup, with what each has left to refund)
// and a sale's tender correction (action correction: a correction receipt once per opId, the move kept on the sale),
// with sale recording going on to the endpoint that maps /receipts and its receipts stamped with the
// cashier and time; gift cards (issue, lookup, redeem, load), corporate accounts (created as the back
// office posts them, lookup, redeem), the debt ledger (list, add, credit), staff PINs and badges (set; verify answers the person the staff index holds, StaffBook), the
// layaway hold (hold, consume, release; held against the stand-in's stock, PosStock) and the pay link (create, cancel, status). Each ledger is kept in
// memory per owner; the caller is named by its bearer JWT's claims (read, not verified). A refused call
// answers an error status with {"error": code} (the pay link: {"refusal": code} or {"field": name}).
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class PosMoneyEndpoints
{
    public static WebApplication MapPosMoneyEndpoints(this WebApplication app, Uri? s3 = null)
    {
        var book = PosReceiptsBook.Of(app);
        var gate = book.Gate;
        var shifts = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var stationOpens = new Dictionary<string, string>(StringComparer.Ordinal);
        var movements = new Dictionary<string, JsonArray>(StringComparer.Ordinal);
        var receipts = book.Receipts;
        var refundOps = book.Refunds;
        var cards = new List<(string Owner, JsonObject Card)>();
        var cardOps = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var accounts = new List<(string Owner, JsonObject Account)>();
        var redeemed = new HashSet<string>(StringComparer.Ordinal);
        var debts = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        var pins = new Dictionary<string, string>(StringComparer.Ordinal);
        var badges = new Dictionary<string, string>(StringComparer.Ordinal);
        var holds = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var stock = PosStock.Of(app);
        var staffIndex = StaffBook.Of(app);
        var links = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var closeAttempts = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        // ---- /cash-shift and /receipts: this file's actions are answered here, the rest go on and their
        // answers are read back (shifts get their movements, receipts their cashier and time).
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value;
            if (!HttpMethods.IsPost(ctx.Request.Method) || path is not ("/cash-shift" or "/receipts") || Caller(ctx.Request) is not { } who)
            {
                await next();
                return;
            }
            ctx.Request.EnableBuffering();
            JsonObject body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? []; }
            catch (JsonException) { body = []; }
            ctx.Request.Body.Position = 0;
            // A station's signed command (wire v 2) is the command its payload's doc carries, and the shift it opened
            // is named by its open's operation (local-<operationId>) until it knows the shift's id.
            var operation = ctx.Request.Headers["Idempotency-Key"].ToString();
            if (body["v"] is JsonValue v && v.TryGetValue(out int version) && version == 2
                && ParseObject(Str(body, "payloadText") ?? "") is { } payload && ParseObject(Str(payload, "doc") ?? "") is { } doc)
            {
                lock (gate)
                    if (Str(doc, "shiftId") is { } local && local.StartsWith("local-", StringComparison.Ordinal)
                        && stationOpens.TryGetValue(who.Owner + "/" + local[6..], out var opened))
                        doc["shiftId"] = opened;
                body = doc;
                ctx.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(doc.ToJsonString()));
            }
            var policy = path == "/cash-shift" && Str(body, "action") == "close" && body["countPolicy"] is JsonValue on
                && on.TryGetValue(out bool counted) && counted ? await CountPolicyAsync(ctx.Request, who.Owner, Str(body, "locationId")) : null;
            IResult? answer;
            lock (gate)
                answer = path == "/cash-shift" ? CashShift(who, body, policy) : Receipt(who, body);
            if (answer is not null)
            {
                await answer.ExecuteAsync(ctx);
                return;
            }
            var original = ctx.Response.Body;
            using var buffer = new MemoryStream();
            ctx.Response.Body = buffer;
            try { await next(); }
            finally { ctx.Response.Body = original; }
            var text = Encoding.UTF8.GetString(buffer.ToArray());
            if (ctx.Response.StatusCode == 200 && ParseObject(text) is { } reply)
            {
                lock (gate)
                {
                    Seen(who, reply);
                    if (Str(body, "action") == "open" && operation.Length > 0 && Str(reply["shift"] as JsonObject, "id") is { } shiftId)
                        stationOpens[who.Owner + "/" + operation] = shiftId;
                }
                text = reply.ToJsonString();
                ctx.Response.ContentLength = null;
            }
            await ctx.Response.WriteAsync(text);
        });

        // The location's cash count policy, its profile's cashCountPolicy; null without one.
        async Task<JsonObject?> CountPolicyAsync(HttpRequest req, string owner, string? location) =>
            s3 is null || location is null || CanonEndpoints.BrandOf(req) is not { } brand ? null
                : (await CanonEndpoints.Canon(s3, brand, owner).ReadDataAsync($"users/{owner}/locations/{location}/profile.location.json"))
                    ?["settings"]?["cashCountPolicy"] as JsonObject;

        // A close under the count policy whose count is off by more than the tolerance: a recount first, then a reason.
        IResult? CountRefusal(Account who, JsonObject body, JsonObject policy)
        {
            var key = who.Owner + "/" + Str(body, "shiftId");
            if (Num(policy["tolerance"]) is not { } tolerance || !shifts.TryGetValue(key, out var shift) || Str(shift, "status") != "open") return null;
            var expected = Num(ReportOf(who.Owner + "/", shift)["expectedCash"]) ?? 0;
            var counted = Num(body["countedCash"]) ?? 0;
            var discrepancy = Math.Round(counted - expected, 2);
            if (Math.Abs(discrepancy) <= tolerance + 0.005) return null;
            var recounted = closeAttempts.ContainsKey(key);
            if (recounted && Str(body, "note") is not null) return null;
            closeAttempts[key] = new JsonObject { ["counted"] = counted, ["expected"] = expected, ["discrepancy"] = discrepancy, ["at"] = Now() };
            return Results.Json(recounted
                ? new JsonObject
                {
                    ["error"] = "shift_reason_required", ["discrepancy"] = discrepancy,
                    ["reasons"] = (policy["reasons"] as JsonArray)?.DeepClone() ?? new JsonArray(),
                }
                : new JsonObject { ["error"] = "shift_recount_required", ["tolerance"] = tolerance, ["discrepancy"] = discrepancy }, statusCode: 409);
        }

        IResult? CashShift(Account who, JsonObject body, JsonObject? policy)
        {
            if (Str(body, "action") == "close") return policy is null ? null : CountRefusal(who, body, policy);
            if (Str(body, "action") == "x_report") return XReport(who, body);
            // A refund paid back by card (a school payment's shift leg) is kept on the shift beside the cash movements.
            var refund = Str(body, "action") == "refund";
            if (!refund && Str(body, "action") != "movement") return null;
            var key = who.Owner + "/" + Str(body, "shiftId");
            if (!shifts.TryGetValue(key, out var shift)) return Error(404, "shift_not_found");
            if (Str(shift, "status") != "open") return Error(409, "shift_closed");
            var type = refund ? "refund" : Str(body, "type");
            var amount = Num(body["amount"]);
            if (refund ? Str(body, "method") is not ("card" or "cash") : type is not ("pay_in" or "pay_out" or "drop")) return Error(400, "invalid_type");
            if (amount is not > 0) return Error(400, "invalid_amount");
            var moves = movements.TryGetValue(key, out var m) ? m : movements[key] = [];
            // A repeated opId is the same movement.
            if (Str(body, "opId") is not { } opId || moves.OfType<JsonObject>().All(x => Str(x, "opId") != opId))
            {
                var move = new JsonObject
                {
                    ["id"] = "mv-" + (moves.Count + 1), ["type"] = type, ["amount"] = amount, ["reason"] = Str(body, "reason"),
                    ["at"] = Now(), ["opId"] = Str(body, "opId"), ["by"] = new JsonObject { ["sub"] = who.Sub, ["name"] = who.Name },
                };
                if (refund)
                    foreach (var field in new[] { "method", "receiptId", "number" }) move[field] = body[field]?.DeepClone();
                moves.Add(move);
            }
            shift["movements"] = moves.DeepClone();
            return Results.Json(new JsonObject { ["shift"] = shift.DeepClone() });
        }

        // The X report of the caller's open shift at the location.
        IResult XReport(Account who, JsonObject body)
        {
            var mine = who.Owner + "/";
            var shift = shifts.Where(kv => kv.Key.StartsWith(mine, StringComparison.Ordinal)).Select(kv => kv.Value)
                .LastOrDefault(s => Str(s, "locationId") == Str(body, "locationId") && Str(s, "status") == "open"
                    && Str(s["cashier"] as JsonObject, "sub") == who.Sub);
            if (shift is null) return Error(404, "shift_not_found");
            var moves = movements.TryGetValue(mine + Str(shift, "id"), out var m) ? m.OfType<JsonObject>().ToList() : [];
            var current = (JsonObject)shift.DeepClone();
            current["movements"] = new JsonArray([.. moves.Select(x => x.DeepClone())]);
            return Results.Json(new JsonObject { ["shift"] = current, ["report"] = ReportOf(mine, shift) });
        }

        // A shift's report: its float and movements, and the receipts recorded on it summed by tender (a split's parts
        // each to its own); a closed shift's (its Z) with its close time and counted cash.
        JsonObject ReportOf(string mine, JsonObject shift)
        {
            var id = Str(shift, "id");
            var rows = receipts.Where(kv => kv.Key.StartsWith(mine, StringComparison.Ordinal)).Select(kv => kv.Value)
                .Where(r => Str(r, "shiftId") == id).ToList();
            var moves = movements.TryGetValue(mine + id, out var m) ? m.OfType<JsonObject>().ToList() : [];
            // A standalone sale's cash is the pay-in the till books for it ("mv_" + the receipt's opId): counted once, there.
            var paidIn = moves.Where(x => Str(x, "type") == "pay_in").Select(x => Str(x, "opId")).ToHashSet();
            var parts = rows.SelectMany(r => (r["payments"] is JsonArray split
                ? split.OfType<JsonObject>().Select(p => (Mode: Str(p, "mode"), Amount: Num(p["amount"]) ?? 0))
                : [(Mode: Str(r, "payMethod"), Amount: Num(r["total"]) ?? 0)])
                .Where(p => p.Mode != "cash" || !paidIn.Contains("mv_" + Str(r, "opId")))).ToList();
            JsonObject Agg(Func<string?, bool> of)
            {
                var mode = parts.Where(p => of(p.Mode)).ToList();
                return new JsonObject { ["count"] = mode.Count, ["total"] = Math.Round(mode.Sum(p => p.Amount), 2) };
            }
            double Moved(string type) => Math.Round(moves.Where(x => Str(x, "type") == type).Sum(x => Num(x["amount"]) ?? 0), 2);
            var cash = Agg(mode => mode == "cash");
            var opening = Num(shift["openingFloat"]) ?? 0;
            var sales = rows.Where(r => Str(r, "type") != "refund").ToList();
            var report = new JsonObject
            {
                ["shiftId"] = id, ["locationId"] = Str(shift, "locationId"), ["cashier"] = shift["cashier"]?.DeepClone(),
                ["openedAt"] = Str(shift, "openedAt"), ["generatedAt"] = Now(), ["openingFloat"] = opening,
                ["cash"] = cash, ["card"] = Agg(mode => mode == "card"), ["other"] = Agg(mode => mode is not ("cash" or "card")),
                ["grossSales"] = Math.Round(sales.Sum(r => Num(r["total"]) ?? 0), 2), ["ordersCount"] = sales.Count,
                ["payIn"] = Moved("pay_in"), ["payOut"] = Moved("pay_out"), ["drops"] = Moved("drop"),
                ["expectedCash"] = Math.Round(opening + (Num(cash["total"]) ?? 0) + Moved("pay_in") - Moved("pay_out") - Moved("drop"), 2),
            };
            if (Num(shift["countedCash"]) is { } counted)
            {
                report["closedAt"] = Str(shift, "closedAt");
                report["countedCash"] = counted;
                report["discrepancy"] = Math.Round(counted - (Num(report["expectedCash"]) ?? 0), 2);
            }
            return report;
        }

        void Seen(Account who, JsonObject reply)
        {
            var listed = (reply["shifts"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            if (reply["shift"] is JsonObject one) listed.Add(one);
            // A close is answered with the shift's Z report.
            if (reply["shift"] is JsonObject closed && Str(closed, "status") == "closed")
                reply["report"] = ReportOf(who.Owner + "/", closed);
            foreach (var shift in listed)
            {
                if (Str(shift, "id") is not { } id) continue;
                var key = who.Owner + "/" + id;
                if (movements.TryGetValue(key, out var moves)) shift["movements"] = moves.DeepClone();
                if (Str(shift, "status") == "open" && closeAttempts.TryGetValue(key, out var attempt)) shift["closeAttempt"] = attempt.DeepClone();
                shifts[key] = (JsonObject)shift.DeepClone();
            }
            if (reply["receipt"] is JsonObject receipt && Str(receipt, "id") is { } rid)
            {
                var key = who.Owner + "/" + rid;
                if (!receipts.TryGetValue(key, out var known))
                {
                    known = (JsonObject)receipt.DeepClone();
                    known["type"] ??= "sale";
                    known["cashier"] ??= new JsonObject { ["sub"] = who.Sub, ["name"] = who.Name };
                    known["issuedAt"] ??= Now();
                    known["date"] ??= DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    receipts[key] = known;
                }
                reply["receipt"] = known.DeepClone();
            }
        }

        IResult? Receipt(Account who, JsonObject body)
        {
            switch (Str(body, "action"))
            {
                case "networkLookup":
                    // The owner's sales at the searched locations whose number, id or order number is the query, each with
                    // what is left to refund by line and the refunds made of it.
                    var query = (Str(body, "query") ?? "").Trim();
                    var searched = ((body["searchLocationIds"] as JsonArray)?.Select(n => n is JsonValue v && v.TryGetValue(out string? id) ? id : null)
                        .OfType<string>() ?? []).ToHashSet(StringComparer.Ordinal);
                    if (query.Length == 0) return Error(400, "invalid_query");
                    var matches = new JsonArray();
                    foreach (var (key, r) in receipts)
                        if (key.StartsWith(who.Owner + "/", StringComparison.Ordinal) && Str(r, "type") == "sale" && searched.Contains(Str(r, "locationId") ?? "")
                            && (Str(r, "id") == query || Str(r, "orderNumber") == query || Num(r["number"]) is { } n && n.ToString(CultureInfo.InvariantCulture) == query))
                            matches.Add(new JsonObject
                            {
                                ["locationId"] = Str(r, "locationId"), ["receipt"] = r.DeepClone(),
                                ["remaining"] = new JsonObject(Remaining(who.Owner, r).Select(kv =>
                                    KeyValuePair.Create(kv.Key.ToString(CultureInfo.InvariantCulture), (JsonNode?)kv.Value))),
                                ["refunds"] = new JsonArray([.. refundOps.Where(x => x.Key.StartsWith(who.Owner + "/", StringComparison.Ordinal)
                                    && Str(x.Value, "originalReceiptId") == Str(r, "id")).Select(x => (JsonNode?)x.Value.DeepClone())]),
                            });
                    return Results.Json(new JsonObject { ["matches"] = matches, ["searched"] = searched.Count, ["failed"] = new JsonArray(), ["truncated"] = false });
                case "refund":
                    if (Str(body, "opId") is not { } opId || Str(body, "locationId") is not { } location) return Error(400, "invalid_request");
                    if (refundOps.TryGetValue(who.Owner + "/" + opId, out var done)) return Results.Json(new JsonObject { ["receipt"] = done.DeepClone() });
                    var lines = new JsonArray();
                    JsonObject? sale = null;
                    if (body["noReceipt"] is JsonValue nr && nr.GetValue<bool>())
                    {
                        foreach (var l in (body["items"] as JsonArray)?.OfType<JsonObject>() ?? [])
                        {
                            if (Num(l["qty"]) is not > 0 || Num(l["unitPrice"]) is not >= 0 || Str(l, "name") is not { } name) return Error(400, "invalid_line");
                            lines.Add(new JsonObject
                            {
                                ["idx"] = lines.Count, ["itemId"] = Str(l, "itemId"), ["name"] = name, ["qty"] = -Num(l["qty"]),
                                ["unitPrice"] = Num(l["unitPrice"]), ["lineTotal"] = -Math.Round(Num(l["qty"])!.Value * Num(l["unitPrice"])!.Value, 2),
                            });
                        }
                        if (lines.Count == 0 || Str(body, "reason") is null) return Error(400, "invalid_request");
                    }
                    else
                    {
                        if (!receipts.TryGetValue(who.Owner + "/" + Str(body, "originalReceiptId"), out sale)) return Error(404, "receipt_not_found");
                        if (Str(sale, "type") != "sale") return Error(409, "not_a_sale");
                        var left = Remaining(who.Owner, sale);
                        var wanted = body["full"] is JsonValue f && f.GetValue<bool>()
                            ? left.Where(kv => kv.Value > 0).Select(kv => (kv.Key, kv.Value)).ToList()
                            : ((body["items"] as JsonArray)?.OfType<JsonObject>() ?? []).Select(i => ((int)(Num(i["idx"]) ?? -1), Num(i["qty"]) ?? 0)).ToList();
                        if (wanted.Count == 0 || wanted.Any(w => w.Item2 <= 0 || w.Item2 > left.GetValueOrDefault(w.Item1) + 1e-9))
                            return Error(409, "refund_exceeds");
                        foreach (var (idx, qty) in wanted)
                        {
                            var line = ((JsonArray)sale["items"]!).OfType<JsonObject>().ElementAt(idx);
                            var unit = Num(line["unitPrice"]) ?? 0;
                            lines.Add(new JsonObject
                            {
                                ["idx"] = lines.Count, ["refIdx"] = idx, ["itemId"] = Str(line, "itemId"), ["name"] = Str(line, "name") ?? "",
                                ["qty"] = -qty, ["unitPrice"] = unit, ["lineTotal"] = -Math.Round(qty * unit, 2),
                            });
                        }
                    }
                    var refund = new JsonObject
                    {
                        ["id"] = "rfd-" + (refundOps.Count + 1), ["number"] = receipts.Count + refundOps.Count + 1, ["type"] = "refund",
                        ["opId"] = opId, ["locationId"] = location, ["originalReceiptId"] = Str(sale, "id"), ["shiftId"] = Str(body, "shiftId"),
                        ["cashier"] = new JsonObject { ["sub"] = who.Sub, ["name"] = who.Name }, ["issuedAt"] = Now(),
                        ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["currency"] = Str(body, "currency") ?? Str(sale, "currency"),
                        ["payMethod"] = Str(body, "refundMethod") ?? "cash", ["reason"] = Str(body, "reason"), ["items"] = lines,
                        ["total"] = Math.Round(lines.OfType<JsonObject>().Sum(l => Num(l["lineTotal"]) ?? 0), 2),
                    };
                    refundOps[who.Owner + "/" + opId] = refund;
                    return Results.Json(new JsonObject { ["receipt"] = refund.DeepClone() });
                case "taxFree":
                    if (!receipts.TryGetValue(who.Owner + "/" + Str(body, "receiptId"), out var receipt)) return Error(404, "receipt_not_found");
                    if (Str(receipt, "type") != "sale") return Error(409, "not_a_sale");
                    var mark = receipt["taxFree"] as JsonObject;
                    if (Str(body, "op") == "void")
                    {
                        if (Str(mark, "status") != "issued") return Error(409, "not_issued");
                        mark!["status"] = "voided";
                        mark["voidedAt"] = Now();
                        mark["voidReason"] = Str(body, "reason");
                        return Results.Json(new JsonObject { ["taxFree"] = mark.DeepClone() });
                    }
                    if (Str(mark, "status") == "issued") return Error(409, "already_issued");
                    if ((Num(body["goodsTotal"]) ?? 0) > (Num(receipt["total"]) ?? 0) + 0.005) return Error(409, "goods_total_exceeds_receipt");
                    mark = new JsonObject { ["status"] = "issued", ["issuedAt"] = Now() };
                    foreach (var k in new[] { "kind", "operator", "formNumber", "passportCountry", "passportLast4", "residenceCountry", "goodsTotal", "vatTotal", "lines" })
                        mark[k] = body[k]?.DeepClone();
                    receipt["taxFree"] = mark;
                    return Results.Json(new JsonObject { ["taxFree"] = mark.DeepClone() });
                case "correction":
                    // A sale's tender corrected after the fact: the correction receipt, once per opId, and the sale's
                    // paymentAdjustments gaining the move, which the sale's readers fold into its tenders.
                    if (Str(body, "opId") is not { } corOp || Str(body, "fromMethod") is not { } from || Str(body, "payMethod") is not { } to
                        || Num(body["amount"]) is not { } amount || amount <= 0) return Error(400, "invalid_request");
                    if (receipts.FirstOrDefault(x => x.Key.StartsWith(who.Owner + "/", StringComparison.Ordinal)
                        && Str(x.Value, "type") == "correction" && Str(x.Value, "opId") == corOp).Value is { } again)
                        return Results.Json(new JsonObject { ["receipt"] = again.DeepClone() });
                    if (!receipts.TryGetValue(who.Owner + "/" + Str(body, "originalReceiptId"), out var corrected)) return Error(404, "receipt_not_found");
                    if (Str(corrected, "type") != "sale") return Error(409, "not_a_sale");
                    if (amount > (Num(corrected["total"]) ?? 0) + 0.005) return Error(409, "correction_exceeds");
                    var correction = new JsonObject
                    {
                        ["id"] = "cor-" + (receipts.Count + 1), ["number"] = receipts.Count + refundOps.Count + 1, ["type"] = "correction",
                        ["opId"] = corOp, ["locationId"] = Str(body, "locationId"), ["originalReceiptId"] = Str(corrected, "id"),
                        ["correctionKind"] = Str(body, "correctionKind"), ["shiftId"] = Str(body, "shiftId"),
                        ["cashier"] = new JsonObject { ["sub"] = who.Sub, ["name"] = who.Name }, ["issuedAt"] = Now(),
                        ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["currency"] = Str(corrected, "currency"),
                        ["fromMethod"] = from, ["payMethod"] = to, ["total"] = amount, ["reason"] = Str(body, "reason"),
                    };
                    receipts[who.Owner + "/" + Str(correction, "id")] = correction;
                    if (corrected["paymentAdjustments"] is not JsonArray moves) corrected["paymentAdjustments"] = moves = [];
                    moves.Add(new JsonObject { ["from"] = from, ["to"] = to, ["amount"] = amount, ["issuedAt"] = correction["issuedAt"]!.DeepClone(), ["reason"] = Str(body, "reason") });
                    return Results.Json(new JsonObject { ["receipt"] = correction.DeepClone() });
            }
            return null;
        }

        // What each line of a sale can still give back after its refunds.
        Dictionary<int, double> Remaining(string owner, JsonObject sale)
        {
            var left = ((JsonArray)sale["items"]!).OfType<JsonObject>().Select((l, i) => (i, Num(l["qty"]) ?? 0)).ToDictionary(x => x.i, x => x.Item2);
            foreach (var (key, r) in refundOps)
                if (key.StartsWith(owner + "/", StringComparison.Ordinal) && Str(r, "originalReceiptId") == Str(sale, "id"))
                    foreach (var l in ((JsonArray)r["items"]!).OfType<JsonObject>())
                        left[(int)Num(l["refIdx"])!.Value] += Num(l["qty"]) ?? 0;
            return left;
        }

        // ---- gift cards: issued (and activated by code), looked up, paid with and loaded, per owner
        app.MapPost("/admin/commerce/giftcards/{op}", async (HttpRequest req, string op) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            lock (gate)
            {
                var mine = cards.Where(c => c.Owner == who.Owner).Select(c => c.Card).ToList();
                var code = Digits(Str(body, "code"));
                var card = op == "redeem" ? mine.FirstOrDefault(c => Str(c, "cardId") == Str(body, "cardId"))
                    : mine.FirstOrDefault(c => code.Length > 0 && Str(c, "code") == code);
                var amount = (long)(Num(body["amountMinor"]) ?? 0);
                var opKey = who.Owner + "/" + op + "/" + (op == "redeem" ? Str(body, "cardId") + "/" + Str(body, "orderId") : Str(body, "operationId"));
                if (cardOps.TryGetValue(opKey, out var replay))
                {
                    var again = (JsonObject)replay.DeepClone();
                    again["duplicate"] = true;
                    return Results.Json(again);
                }
                if (op == "lookup")
                {
                    if (card is null) return Results.Json(new JsonObject { ["valid"] = false, ["reason"] = "not_found" });
                    if (Str(body, "currency") is { } cy && !string.Equals(cy, Str(card, "currency"), StringComparison.OrdinalIgnoreCase))
                        return Results.Json(new JsonObject { ["valid"] = false, ["reason"] = "currency_mismatch" });
                    return Results.Json(new JsonObject
                    {
                        ["valid"] = true, ["cardId"] = Str(card, "cardId"), ["last4"] = Str(card, "last4"), ["balanceMinor"] = card["balanceMinor"]!.DeepClone(),
                        ["currency"] = Str(card, "currency"), ["loadable"] = true, ["activatable"] = false, ["physical"] = card["physical"]?.DeepClone(),
                    });
                }
                if (op is not ("issue" or "redeem" or "load")) return Error(404, "not_found");
                if (amount <= 0) return Error(400, "invalid_amount");
                JsonObject answer;
                switch (op)
                {
                    case "issue":
                        if (card is not null) return Error(409, "already_active");
                        code = code.Length > 0 ? code : string.Concat(Enumerable.Range(0, 16).Select(_ => (char)('0' + Random.Shared.Next(10))));
                        card = new JsonObject
                        {
                            ["cardId"] = "gc-" + (cards.Count + 1), ["code"] = code, ["last4"] = code[^4..], ["balanceMinor"] = amount,
                            ["currency"] = Str(body, "currency"), ["physical"] = body["physical"]?.DeepClone() ?? false,
                        };
                        cards.Add((who.Owner, card));
                        answer = new JsonObject
                        {
                            ["cardId"] = Str(card, "cardId"), ["code"] = code, ["last4"] = Str(card, "last4"), ["balanceMinor"] = amount,
                            ["emailed"] = Str(body, "recipientEmail") is not null,
                        };
                        break;
                    case "redeem":
                        if (card is null) return Error(404, "not_found");
                        if (Str(body, "currency") is { } rc && !string.Equals(rc, Str(card, "currency"), StringComparison.OrdinalIgnoreCase)) return Error(409, "currency_mismatch");
                        var balance = (long)Num(card["balanceMinor"])!.Value;
                        if (amount > balance) return Error(409, "no_balance");
                        card["balanceMinor"] = balance - amount;
                        answer = new JsonObject { ["cardId"] = Str(card, "cardId"), ["last4"] = Str(card, "last4"), ["appliedMinor"] = amount, ["balanceMinor"] = balance - amount };
                        break;
                    default:
                        if (card is null) return Error(404, "not_found");
                        card["balanceMinor"] = (long)Num(card["balanceMinor"])!.Value + amount;
                        answer = new JsonObject
                        {
                            ["cardId"] = Str(card, "cardId"), ["last4"] = Str(card, "last4"), ["balanceMinor"] = card["balanceMinor"]!.DeepClone(),
                            ["loadId"] = "gl-" + (cardOps.Count + 1),
                        };
                        break;
                }
                answer["duplicate"] = false;
                cardOps[opKey] = answer;
                return Results.Json(answer);
            }
        });

        // ---- corporate accounts: created by the back office, previewed and charged at the till
        app.MapPost("/admin/commerce/corporate-accounts/{op}", async (HttpRequest req, string op) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            lock (gate)
            {
                var mine = accounts.Where(a => a.Owner == who.Owner).Select(a => a.Account).ToList();
                switch (op)
                {
                    case "create":
                        if (Str(body, "code") is not { } code || Str(body, "employeeName") is not { } employee) return Error(400, "invalid_account");
                        var created = new JsonObject
                        {
                            ["accountId"] = "ca-" + (accounts.Count + 1), ["code"] = code, ["employeeName"] = employee, ["clientName"] = Str(body, "clientName"),
                            ["balanceMinor"] = (long)(Num(body["balanceMinor"]) ?? 0), ["billing"] = Str(body, "billing") ?? "prepaid",
                        };
                        accounts.Add((who.Owner, created));
                        return Results.Json(new JsonObject { ["accountId"] = Str(created, "accountId") });
                    case "lookup":
                        if (mine.FirstOrDefault(a => Str(a, "code") == Str(body, "code")) is not { } found)
                            return Results.Json(new JsonObject { ["valid"] = false, ["reason"] = "not_found" });
                        var preview = (JsonObject)found.DeepClone();
                        preview.Remove("code");
                        preview["valid"] = true;
                        preview["spendableMinor"] = found["balanceMinor"]!.DeepClone();
                        preview["spentInPeriodMinor"] = 0;
                        return Results.Json(preview);
                    case "redeem":
                        if (mine.FirstOrDefault(a => Str(a, "accountId") == Str(body, "accountId")) is not { } account) return Error(404, "account_not_found");
                        var amount = (long)(Num(body["amountMinor"]) ?? 0);
                        if (amount <= 0) return Error(400, "nothing_to_redeem");
                        if (!redeemed.Add(who.Owner + "/" + Str(body, "orderId"))) return Error(409, "already_redeemed");
                        var balance = (long)Num(account["balanceMinor"])!.Value;
                        if (Str(account, "billing") != "postpaid" && amount > balance)
                        {
                            redeemed.Remove(who.Owner + "/" + Str(body, "orderId"));
                            return Error(409, "insufficient_balance");
                        }
                        account["balanceMinor"] = Str(account, "billing") == "postpaid" ? balance : balance - amount;
                        return Results.Json(new JsonObject { ["redeemedMinor"] = amount, ["billing"] = Str(account, "billing"), ["balanceMinor"] = account["balanceMinor"]!.DeepClone() });
                }
                return Error(404, "not_found");
            }
        });

        // ---- the debt ledger of a location: debts and payments by phone, each record once by its id
        app.MapPost("/admin/commerce/debts", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            lock (gate)
            {
                var ledger = debts.TryGetValue(who.Owner + "/" + Str(body, "locationId"), out var l) ? l : debts[who.Owner + "/" + Str(body, "locationId")] = [];
                JsonArray Records() => new([.. ledger.Select(r => r.DeepClone())]);
                switch (Str(body, "op"))
                {
                    case "list":
                        return Results.Json(new JsonObject { ["records"] = Records() });
                    case "add":
                        if (body["record"] is not JsonObject record || Str(record, "id") is not { } id || Digits(Str(record, "phone")).Length == 0
                            || Str(record, "type") is null || Num(record["amount"]) is not > 0)
                            return Error(400, "invalid_record");
                        var applied = ledger.All(r => Str(r, "id") != id);
                        if (applied)
                        {
                            var row = (JsonObject)record.DeepClone();
                            row["phone"] = Digits(Str(record, "phone"));
                            ledger.Add(row);
                        }
                        return Results.Json(new JsonObject { ["applied"] = applied, ["records"] = Records() });
                    case "credit":
                        var phone = Digits(Str(body, "phone"));
                        var rows = ledger.Where(r => Str(r, "phone") == phone).ToList();
                        var owed = rows.Sum(r => (Str(r, "type") == "debt" ? 1 : -1) * (Num(r["amount"]) ?? 0));
                        return Results.Json(new JsonObject
                        {
                            ["credit"] = new JsonObject
                            {
                                ["phone"] = phone, ["balanceMinor"] = (long)Math.Round(owed * 100), ["state"] = rows.Count == 0 ? "none" : owed > 0.005 ? "owes" : "clear",
                                ["source"] = "ledger", ["computedAt"] = Now(),
                            },
                        });
                }
                return Error(400, "unknown_op");
            }
        });

        // ---- staff PINs: set for a staff member (PUT), checked at the till
        app.MapPut("/admin/staff/pin", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            var pin = Str(body, "pin") ?? "";
            if (Str(body, "targetSub") is not { } target || pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit)) return Error(400, "pin_invalid");
            lock (gate)
            {
                if (pins.Any(p => p.Key.StartsWith(who.Owner + "/", StringComparison.Ordinal) && p.Value == pin && p.Key != who.Owner + "/" + target))
                    return Error(409, "pin_taken");
                pins[who.Owner + "/" + target] = pin;
            }
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        app.MapPut("/admin/staff/pin/badge", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            if (Str(body, "targetSub") is not { } target || Str(body, "badge") is not { } badge) return Error(400, "badge_invalid");
            lock (gate)
            {
                if (badges.Any(b => b.Key.StartsWith(who.Owner + "/", StringComparison.Ordinal) && b.Value == badge && b.Key != who.Owner + "/" + target))
                    return Error(409, "badge_taken");
                badges[who.Owner + "/" + target] = badge;
            }
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        // A PIN or a badge ({pin} or {badge}) names the staff member it was set for.
        app.MapPost("/admin/staff/pin/verify", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            var pin = Str(body, "pin");
            var badge = Str(body, "badge");
            lock (gate)
            {
                var match = (badge is null ? pins : badges).FirstOrDefault(p => p.Key.StartsWith(who.Owner + "/", StringComparison.Ordinal) && p.Value == (badge ?? pin));
                if (match.Key is null) return Results.Json(new JsonObject { ["ok"] = false });
                // The person the owner's staff index holds under that sub: the owner, or one of the employees.
                var sub = match.Key[(who.Owner.Length + 1)..];
                JsonObject? person;
                string? role;
                lock (staffIndex.Gate) (person, role) = (staffIndex.Person(who.Owner, sub)?.DeepClone() as JsonObject, staffIndex.RoleOf(who.Owner, sub));
                return Results.Json(new JsonObject { ["ok"] = true, ["operator"] = new JsonObject
                {
                    ["sub"] = sub, ["name"] = person is null ? (sub == who.Sub ? who.Name : null) : Str(person, "name"),
                    ["role"] = role,
                } });
            }
        });

        // ---- the layaway hold of an order's goods: held, then consumed when collected or released
        app.MapPost("/admin/inventory/layaway-hold", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            var key = who.Owner + "/" + Str(body, "orderId");
            lock (gate)
            {
                holds.TryGetValue(key, out var hold);
                switch (Str(body, "action"))
                {
                    case "hold":
                        if (body["items"] is not JsonArray { Count: > 0 } items) return Error(400, "no_items");
                        var lines = items.OfType<JsonObject>().Select(i => (Str(i, "itemId") ?? "", i["quantity"]?.GetValue<double>() ?? 0)).ToArray();
                        var tracked = lines.Any(l => stock.Available(who.Owner, l.Item1) is not null);
                        if (Str(hold, "status") is "held") return Results.Json(new JsonObject { ["reserved"] = true, ["tracked"] = tracked });
                        // Held against the stand-in's stock: beyond what is left of a tracked good, nothing is held.
                        if (!stock.TryHold("layaway/" + key, who.Owner, lines)) return Results.Json(new JsonObject { ["reserved"] = false, ["tracked"] = true });
                        holds[key] = new JsonObject { ["items"] = items.DeepClone(), ["until"] = Str(body, "until"), ["status"] = "held" };
                        return Results.Json(new JsonObject { ["reserved"] = true, ["tracked"] = tracked });
                    case "consume" or "release":
                        if (Str(hold, "status") != "held") return Error(404, "hold_not_found");
                        hold!["status"] = Str(body, "action") == "consume" ? "consumed" : "released";
                        // Collected goods stay out of the stock; released ones are free again.
                        if (Str(body, "action") == "release") stock.Release("layaway/" + key);
                        return Results.Json(new JsonObject { ["ok"] = true });
                }
                return Error(400, "unknown_action");
            }
        });

        // ---- the pay link of an order: created and sent, cancelled, read back
        app.MapPost("/admin/payments/pos-pay-link", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            var body = await BodyAsync(req);
            var key = who.Owner + "/" + Str(body, "orderId");
            lock (gate)
            {
                links.TryGetValue(key, out var link);
                IResult Answer(JsonObject l, bool replayed) => Results.Json(new JsonObject
                {
                    ["payLink"] = l.DeepClone(), ["paymentStatus"] = Str(l, "state") == "paid" ? "paid" : "unpaid", ["replayed"] = replayed,
                });
                switch (Str(body, "action"))
                {
                    case "create":
                        if (link is not null && Str(link, "opId") == Str(body, "opId")) return Answer(link, true);
                        if (Str(link, "state") == "active") return Refusal(409, "paylink.active");
                        var channel = Str(body, "channel");
                        if (channel is not ("email" or "sms" or "copy" or "qr")) return Refusal(400, "error");
                        if (channel is "email" or "sms" && Str(body, "contact") is null) return Field("contact");
                        if (!Uri.TryCreate(Str(body, "url"), UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http")) return Field("url");
                        links[key] = link = new JsonObject
                        {
                            ["id"] = "pl-" + (links.Count + 1), ["state"] = "active", ["channel"] = channel, ["url"] = url.ToString(),
                            ["createdAt"] = Now(), ["sentAt"] = channel is "email" or "sms" ? Now() : null, ["opId"] = Str(body, "opId"),
                            ["expiresAt"] = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                        };
                        return Answer(link, false);
                    case "cancel":
                        if (Str(link, "state") != "active") return Refusal(409, "paylink.state");
                        link!["state"] = "cancelled";
                        return Answer(link, false);
                    case "status":
                        return link is null ? Refusal(404, "paylink.none") : Answer(link, false);
                }
                return Refusal(400, "error");
            }
        });
        return app;
    }

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    private static IResult Refusal(int status, string code) => Results.Json(new JsonObject { ["error"] = code, ["refusal"] = code }, statusCode: status);

    private static IResult Field(string name) => Results.Json(new JsonObject { ["error"] = "invalid_" + name, ["field"] = name }, statusCode: 400);

    private static async Task<JsonObject> BodyAsync(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    private static JsonObject? ParseObject(string text)
    {
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    // A number read back from the stand-in's own rows may hold a long or an int rather than a double.
    private static double? Num(JsonNode? n) => n is not JsonValue v ? null
        : v.TryGetValue<double>(out var d) ? (double.IsFinite(d) ? d : null)
        : v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i : null;

    private static string Digits(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    private sealed record Account(string Sub, string Owner, string? Name);

    /// <summary>The account a bearer JWT names: sub, custom:ownerId (the sub when absent) and name.</summary>
    private static Account? Caller(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : auth.Trim();
        try
        {
            if (PosServiceEndpoints.ClaimsOf(token) is not { } c || c["sub"]?.GetValue<string>() is not { Length: > 0 } sub) return null;
            return new Account(sub, c["custom:ownerId"]?.GetValue<string>() ?? sub,
                c["name"]?.GetValue<string>() ?? c["email"]?.GetValue<string>());
        }
        catch (InvalidOperationException) { return null; }
    }
}
