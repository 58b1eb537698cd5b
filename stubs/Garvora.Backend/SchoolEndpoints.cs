// Stand-in for the product's own HTTP backend: the school payments of the till (019 Pos, Service/School) and the PII
// broker its name search resolves through, which can't be had here. The school's families (accounts), their pupils
// and open invoices are created by the back office through a route no code names, so each owner starts from a small
// seeded table (as the stand-in's coupon/address tables and PosStock are seeded). GET /admin/school/pos/lookup finds
// a family by its number, an invoice number or its id; POST /admin/school/students/search finds pupils by surname,
// phone or email (their contact a PII ref); POST /admin/school/accounts/{id}/pos-payment takes a payment (on one
// invoice, or the family's whole debt oldest first; beyond what is owed refused) or a refund of a payment (beyond what
// is left of it refused), a repeated op id answered as it was without applying it again; POST /pii/resolve gives the
// pupils' names for their refs. State is kept in memory per owner; the caller is named by its bearer JWT's claims.
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class SchoolEndpoints
{
    private sealed record Pupil(string Id, string Name, string Phone, string Email, string Status);

    private sealed class Invoice(string id, string number, string kind, string period, long total)
    {
        public string Id { get; } = id;
        public string Number { get; } = number;
        public string Kind { get; } = kind;
        public string Period { get; } = period;
        public long Total { get; } = total;
        public long Paid { get; set; }
    }

    private sealed record Payment(string EntryId, string At, string OrderId, long Amount, List<(Invoice Invoice, long Minor)> Applied)
    {
        public long Refunded { get; set; }
    }

    private sealed class Family(string id, string number, string label, Pupil[] pupils, Invoice[] invoices)
    {
        public string Id { get; } = id;
        public string Number { get; } = number;
        public string Label { get; } = label;
        public Pupil[] Pupils { get; } = pupils;
        public Invoice[] Invoices { get; } = invoices;
        public List<Payment> Payments { get; } = [];
        public long Owed => Invoices.Sum(i => i.Total - i.Paid);
    }

    /// <summary>The families every owner starts with.</summary>
    private static List<Family> Seed() =>
    [
        new("fam-100101", "100101", "Horvat", [new("stu-1", "Ana Horvat", "+385911234567", "horvat@example.com", "active")],
            [new("inv-1", "R-2026-001", "academic", "2026-09", 12000), new("inv-2", "R-2026-002", "school_transport", "2026-09", 4500)]),
        new("fam-100102", "100102", "Kovač", [new("stu-2", "Ivo Kovač", "+385917654321", "kovac@example.com", "active"),
                new("stu-3", "Mia Kovač", "+385917654321", "kovac@example.com", "trial")],
            [new("inv-3", "R-2026-003", "academic", "2026-09", 8000)]),
    ];

    public static WebApplication MapSchoolEndpoints(this WebApplication app)
    {
        var gate = new object();
        var owners = new Dictionary<string, List<Family>>();
        var ops = new Dictionary<(string Owner, string OpId), JsonObject>();
        IResult Error(int status, string code, long? refundable = null) => Results.Json(
            new JsonObject { ["error"] = code, ["refundableMinor"] = refundable }, statusCode: status);
        List<Family> Of(string owner) => owners.TryGetValue(owner, out var f) ? f : owners[owner] = Seed();

        app.MapGet("/admin/school/pos/lookup", (HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who) return Error(401, "no_session");
            string? number = req.Query["number"], id = req.Query["accountId"];
            if (string.IsNullOrEmpty(number) && string.IsNullOrEmpty(id)) return Error(400, "invalid_request");
            lock (gate)
            {
                var found = Of(who.Owner).FirstOrDefault(f => f.Id == id
                    || !string.IsNullOrEmpty(number) && (f.Number == number || f.Invoices.Any(i => i.Number == number)));
                if (found is null) return Error(404, "account_not_found");
                return Results.Json(new JsonObject
                {
                    ["accounts"] = new JsonArray(Account(found, found.Invoices.FirstOrDefault(i => i.Number == number)?.Id)),
                });
            }
        });

        app.MapPost("/admin/school/students/search", async (HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who) return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || body.FirstOrDefault() is not (var field, JsonValue v)
                || v.GetValue<string>().Trim() is not { Length: > 0 } value)
                return Error(400, "invalid_request");
            bool Match(Pupil p) => field switch
            {
                "phone" => p.Phone == value,
                "email" => string.Equals(p.Email, value, StringComparison.OrdinalIgnoreCase),
                "surname" => p.Name.Split(' ').Any(w => string.Equals(w, value, StringComparison.OrdinalIgnoreCase)),
                _ => false,
            };
            lock (gate)
            {
                var hits = Of(who.Owner).SelectMany(f => f.Pupils.Where(Match).Select(p => (f, p))).ToList();
                return Results.Json(new JsonObject
                {
                    ["students"] = new JsonArray([.. hits.Select(h => (JsonNode)new JsonObject
                    {
                        ["id"] = h.p.Id, ["label"] = h.p.Id, ["status"] = h.p.Status, ["accountId"] = h.f.Id,
                        ["balanceMinor"] = -h.f.Owed, ["contact"] = new JsonObject { ["$pii"] = "pii-" + h.p.Id, ["class"] = "contact" },
                    })]),
                    ["accounts"] = new JsonArray([.. hits.Select(h => h.f).Distinct().Select(f => (JsonNode)new JsonObject
                    {
                        ["id"] = f.Id, ["label"] = f.Label, ["balanceMinor"] = -f.Owed, ["currency"] = "EUR",
                    })]),
                });
            }
        });

        app.MapPost("/pii/resolve", async (HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who) return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || body["refs"] is not JsonArray refs)
                return Error(400, "invalid_request");
            var masked = (string?)body["mode"] != "reveal";
            lock (gate)
            {
                var pupils = Of(who.Owner).SelectMany(f => f.Pupils).ToDictionary(p => "pii-" + p.Id);
                return Results.Json(new JsonObject
                {
                    ["items"] = new JsonArray([.. refs.OfType<JsonObject>()
                        .Where(r => pupils.ContainsKey((string?)r["$pii"] ?? ""))
                        .Select(r => (JsonNode)new JsonObject
                        {
                            ["$pii"] = (string?)r["$pii"],
                            ["resolved"] = new JsonObject { ["fields"] = new JsonObject
                                { ["fullName"] = Name(pupils[(string)r["$pii"]!].Name, masked) } },
                        })]),
                });
            }
        });

        app.MapPost("/admin/school/accounts/{accountId}/pos-payment", async (string accountId, HttpRequest req) =>
        {
            if (PosServiceEndpoints.Caller(req) is not { } who) return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || Str(body, "opId") is not { } opId
                || body["amountMinor"] is not JsonValue a || !a.TryGetValue<long>(out var amount) || amount <= 0)
                return Error(400, "invalid_request");
            lock (gate)
            {
                if (ops.TryGetValue((who.Owner, opId), out var done)) return Results.Json(done.DeepClone());
                if (Of(who.Owner).FirstOrDefault(f => f.Id == accountId) is not { } family) return Error(404, "account_not_found");
                if (Str(body, "kind") == "refund")
                {
                    if (family.Payments.FirstOrDefault(p => p.EntryId == Str(body, "paymentEntryId")) is not { } paid)
                        return Error(404, "payment_not_found");
                    if (amount > paid.Amount - paid.Refunded)
                        return Error(409, "refund_exceeds_payment", paid.Amount - paid.Refunded);
                    paid.Refunded += amount;
                    // The refund is taken back from the invoices last paid by it first.
                    var back = amount;
                    foreach (var (inv, minor) in Enumerable.Reverse(paid.Applied))
                    {
                        var take = Math.Min(back, Math.Min(minor, inv.Paid));
                        inv.Paid -= take;
                        back -= take;
                    }
                }
                else
                {
                    var targets = Str(body, "invoiceId") is { } invoiceId
                        ? family.Invoices.Where(i => i.Id == invoiceId).ToArray() : family.Invoices;
                    if (targets.Length == 0) return Error(404, "invoice_not_found");
                    if (amount > targets.Sum(i => i.Total - i.Paid)) return Error(409, "amount_exceeds_due");
                    var applied = new List<(Invoice, long)>();
                    var left = amount;
                    foreach (var inv in targets)
                    {
                        var take = Math.Min(left, inv.Total - inv.Paid);
                        if (take <= 0) continue;
                        inv.Paid += take;
                        applied.Add((inv, take));
                        left -= take;
                    }
                    family.Payments.Add(new Payment("pe-" + (family.Payments.Count + 1), DateTime.UtcNow.ToString("O"), opId, amount, applied));
                }
                var reply = new JsonObject { ["queued"] = false, ["accounts"] = new JsonArray(Account(family, null)) };
                ops[(who.Owner, opId)] = reply;
                return Results.Json(reply.DeepClone());
            }
        });
        return app;
    }

    private static string Name(string name, bool masked) =>
        masked ? string.Join(' ', name.Split(' ').Select(w => w[..1] + "***")) : name;

    private static JsonObject Account(Family f, string? matched) => new()
    {
        ["id"] = f.Id, ["label"] = f.Label, ["currency"] = "EUR", ["balanceMinor"] = -f.Owed,
        ["matchedInvoiceId"] = matched,
        ["invoices"] = new JsonArray([.. f.Invoices.Where(i => i.Paid < i.Total).Select(i => (JsonNode)new JsonObject
        {
            ["id"] = i.Id, ["number"] = i.Number, ["kind"] = i.Kind, ["status"] = i.Paid > 0 ? "partially_paid" : "issued",
            ["period"] = i.Period, ["totalMinor"] = i.Total, ["paidMinor"] = i.Paid, ["remainingMinor"] = i.Total - i.Paid,
        })]),
        ["payments"] = new JsonArray([.. f.Payments.Where(p => p.Refunded < p.Amount).Select(p => (JsonNode)new JsonObject
        {
            ["entryId"] = p.EntryId, ["at"] = p.At, ["amountMinor"] = p.Amount, ["refundableMinor"] = p.Amount - p.Refunded,
            ["orderId"] = p.OrderId, ["invoiceId"] = p.Applied.Count == 1 ? p.Applied[0].Invoice.Id : null,
        })]),
    };

    private static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
}
