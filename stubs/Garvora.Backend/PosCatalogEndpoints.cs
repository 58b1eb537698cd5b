// Stand-in for the product's own HTTP backend: the staff-backend calls of the till (019 Pos, Catalog and
// Taking) — coupon check, loss write-off, barcode bind — and the address search the delivery quote
// geocodes with (a plain lookup over a small in-memory address table). Every answer comes from the
// request and this stand-in's own state.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class PosCatalogEndpoints
{
    /// <summary>The stand-in's coupons: code → (type, value, minimum subtotal).</summary>
    private static readonly Dictionary<string, (string Type, double Value, double MinSubtotal)> Coupons = new(StringComparer.Ordinal)
    {
        ["WELCOME10"] = ("percent", 10, 0),
        ["FIVEOFF"] = ("amount", 5, 20),
    };

    /// <summary>The address table the search answers from: folded address → (lat, lon).</summary>
    private static readonly Dictionary<string, (double Lat, double Lon)> Addresses = new(StringComparer.Ordinal)
    {
        ["tverskaya 7, moscow"] = (55.7580, 37.6110),
        ["ул. тверская, 7 к2"] = (55.7583, 37.6105),
        ["arbat 10, moscow"] = (55.7520, 37.5920),
    };

    private static readonly string[] WriteoffReasons = ["spoilage", "waste", "breakage", "staff_meal", "tasting", "shortage", "other"];

    public static WebApplication MapPosCatalogEndpoints(this WebApplication app)
    {
        var gate = new object();
        var writeoffs = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var barcodes = new Dictionary<string, string>(StringComparer.Ordinal); // "user|location|code" → itemId

        static bool Authorized(HttpRequest req) => req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal);
        static IResult Error(int status, string code, JsonObject? more = null)
        {
            var o = more ?? new JsonObject();
            o["error"] = code;
            return Results.Json(o, statusCode: status);
        }
        static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";
        static double Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
        static string Fold(string s) => string.Join(' ', s.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

        app.MapPost("/commerce/coupons/validate", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body) return Error(400, "bad_request");
            var code = Str(body["code"]).ToUpperInvariant();
            if (!Coupons.TryGetValue(code, out var coupon)) return Results.Json(new JsonObject { ["valid"] = false, ["reason"] = "unknown_code" });
            var subtotal = (body["cartSnapshot"]?["items"] as JsonArray ?? []).Sum(i => Num(i?["lineTotal"]));
            if (subtotal < coupon.MinSubtotal) return Results.Json(new JsonObject { ["valid"] = false, ["reason"] = "min_subtotal" });
            var discount = coupon.Type == "percent" ? subtotal * coupon.Value / 100 : Math.Min(coupon.Value, subtotal);
            return Results.Json(new JsonObject
            {
                ["valid"] = true, ["code"] = code, ["type"] = coupon.Type, ["scope"] = "order",
                ["discountMinor"] = (long)Math.Round(discount * 100, MidpointRounding.AwayFromZero),
            });
        });

        app.MapPost("/admin/inventory/pos-writeoff", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body) return Error(400, "bad_request");
            var id = Str(body["id"]);
            if (id.Length == 0 || body["items"] is not JsonArray { Count: > 0 }) return Error(400, "empty");
            if (!WriteoffReasons.Contains(Str(body["reason"]))) return Error(400, "bad_reason");
            lock (gate)
            {
                // The id is the idempotency key: a repeat answers with the document already made.
                if (!writeoffs.TryGetValue(id, out var doc))
                    writeoffs[id] = doc = new JsonObject { ["docId"] = "doc-" + (writeoffs.Count + 1), ["body"] = body.DeepClone() };
                return Results.Json(new JsonObject { ["ok"] = true, ["queued"] = true, ["id"] = id, ["docId"] = doc["docId"]!.DeepClone() });
            }
        });

        app.MapPost("/admin/tsd/catalog/item-barcode", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Error(401, "unauthorized");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body) return Error(400, "bad_request");
            var (user, location, itemId, code, action) = (Str(body["userId"]), Str(body["locationId"]), Str(body["itemId"]), Str(body["code"]), Str(body["action"]));
            if (itemId.Length == 0) return Error(404, "not_found");
            if (code.Length is < 4 or > 64 || code.Any(char.IsWhiteSpace)) return Error(400, "not_bindable", new JsonObject { ["kind"] = "format" });
            var scope = user + "|" + location + "|";
            lock (gate)
            {
                var owner = barcodes.GetValueOrDefault(scope + code);
                if (action == "bind")
                {
                    if (owner is not null && owner != itemId) return Error(409, "barcode_taken", new JsonObject { ["ownerItemId"] = owner });
                    barcodes[scope + code] = itemId;
                }
                else if (action == "unbind")
                {
                    if (owner != itemId) return Error(404, "not_found");
                    barcodes.Remove(scope + code);
                }
                else return Error(400, "bad_action");
                var codes = barcodes.Where(kv => kv.Key.StartsWith(scope, StringComparison.Ordinal) && kv.Value == itemId)
                    .Select(kv => (JsonNode)kv.Key[scope.Length..]).ToArray();
                return Results.Json(new JsonObject
                {
                    ["ok"] = true, ["action"] = action, ["itemId"] = itemId, ["code"] = code,
                    ["barcodes"] = new JsonArray(codes), ["via"] = "pos",
                });
            }
        });

        // The address search (Nominatim's /search shape): the first table row whose folded address
        // equals the folded query; an empty array when none does.
        app.MapGet("/search", (string? q) =>
        {
            var hits = new JsonArray();
            // Only a query that folds to exactly one table key is found, and it gives a single hit
            // whose display_name repeats the query. Nominatim matches free text loosely and can
            // return several places, up to its limit parameter, which this stub ignores along with
            // every parameter but q. For each place it gives that place's full address as
            // display_name, plus fields such as place_id and boundingbox that this stub leaves
            // out.
            if (q is not null && Addresses.TryGetValue(Fold(q), out var at))
                hits.Add(new JsonObject
                {
                    ["lat"] = at.Lat.ToString(CultureInfo.InvariantCulture), ["lon"] = at.Lon.ToString(CultureInfo.InvariantCulture),
                    ["display_name"] = q,
                });
            return Results.Json(hits);
        });

        return app;
    }
}
