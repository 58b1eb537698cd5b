// Stand-in for the product's own HTTP backend: the staff-backend calls of the till (019 Pos, Service),
// which can't be had here. Stock reservations (POST /admin/inventory/pos-reserve: reserve, list,
// release / fulfil / sent, check), taken against the stand-in's stock (PosStock: the goods it tracks, on
// hand, less what the reservations and the layaway holds keep; beyond that a hold is refused), the staff clock for a named employee on the one StaffClock
// (POST /admin/staff/shifts/clock, GET /admin/staff/shifts?month=); the location's shift tasks are
// the back office's board in BusinessEndpoints.cs. State is kept in memory per owner; the caller is
// named by its bearer JWT's claims (read, not verified).
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class PosServiceEndpoints
{
    public static WebApplication MapPosServiceEndpoints(this WebApplication app, StaffClock clock)
    {
        var gate = new object();
        var reservations = new List<(string Owner, JsonObject Row)>();
        var stock = PosStock.Of(app);
        string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

        app.MapPost("/admin/inventory/pos-reserve", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body || Str(body, "locationId") is not { } loc)
                return Error(400, "invalid_request");
            lock (gate)
            {
                var mine = reservations.Where(r => r.Owner == who.Owner).Select(r => r.Row).ToList();
                switch (Str(body, "action"))
                {
                    case "reserve":
                        if (body["item"] is not JsonObject item || Str(item, "itemId") is not { } itemId
                            || item["quantity"]?.GetValue<double>() is not > 0 || Str(body["customer"] as JsonObject, "name") is not { } name)
                            return Error(400, "invalid_reservation");
                        var id = Str(body, "reservationId") ?? "rsv-" + (reservations.Count + 1);
                        // A repeated reservation id is the same hold.
                        var row = mine.FirstOrDefault(r => Str(r, "id") == id);
                        if (row is null && !stock.TryHold("rsv/" + who.Owner + "/" + id, who.Owner, [(itemId, item["quantity"]!.GetValue<double>())]))
                            return Results.Json(new JsonObject { ["reserved"] = false, ["tracked"] = true, ["available"] = stock.Available(who.Owner, itemId) });
                        if (row is null)
                        {
                            row = new JsonObject
                            {
                                ["id"] = id, ["atLocationId"] = Str(body, "atLocationId") ?? loc, ["fromLocationId"] = loc,
                                ["itemId"] = itemId, ["variantId"] = Str(item, "variantId"), ["itemName"] = Str(item, "name") ?? "",
                                ["qty"] = item["quantity"]!.GetValue<double>(), ["customerName"] = name,
                                ["customerPhone"] = Str(body["customer"] as JsonObject, "phone"), ["note"] = Str(body, "note"),
                                ["until"] = Str(body, "until") ?? "", ["byName"] = Str(body, "operatorName"), ["createdAt"] = Now(),
                            };
                            reservations.Add((who.Owner, row));
                        }
                        return Results.Json(new JsonObject
                        {
                            ["reserved"] = true, ["tracked"] = stock.Available(who.Owner, itemId) is not null,
                            ["available"] = stock.Available(who.Owner, itemId), ["reservation"] = row.DeepClone(),
                        });
                    case "list":
                        var product = Str(body, "productId");
                        return Results.Json(new JsonObject
                        {
                            ["reservations"] = new JsonArray(mine.Where(r => (Str(r, "atLocationId") == loc || Str(r, "fromLocationId") == loc)
                                && (product is null || Str(r, "itemId") == product)).Select(r => r.DeepClone()).ToArray()),
                        });
                    case "release" or "fulfil" or "sent":
                        var held = mine.FirstOrDefault(r => Str(r, "id") == Str(body, "reservationId"));
                        if (held is null) return Error(404, "reservation_not_found");
                        // Released and fulfilled holds end; a sent transfer stays held at its counter.
                        if (Str(body, "action") == "sent")
                            held["transfer"] = new JsonObject { ["status"] = "sent", ["sentAt"] = Now() };
                        else
                        {
                            reservations.RemoveAll(r => ReferenceEquals(r.Row, held));
                            // Fulfilled goods stay out of the stock; released ones are free again.
                            if (Str(body, "action") == "release") stock.Release("rsv/" + who.Owner + "/" + Str(held, "id"));
                        }
                        return Results.Json(new JsonObject { ["ok"] = true });
                    case "check":
                        var except = (body["exceptIds"] as JsonArray)?.Select(n => n?.GetValue<string>()).ToHashSet() ?? [];
                        var blocked = new JsonArray();
                        foreach (var line in (body["lines"] as JsonArray)?.OfType<JsonObject>() ?? [])
                        {
                            var holds = mine.Where(r => Str(r, "atLocationId") == loc && Str(r, "itemId") == Str(line, "itemId")
                                && !except.Contains(Str(r, "id"))).ToList();
                            if (holds.Count == 0) continue;
                            blocked.Add(new JsonObject
                            {
                                ["itemId"] = Str(line, "itemId"), ["requested"] = line["quantity"]?.DeepClone(),
                                ["reserved"] = holds.Sum(h => h["qty"]!.GetValue<double>()),
                                ["holds"] = new JsonArray(holds.Select(h => (JsonNode)new JsonObject
                                {
                                    ["id"] = Str(h, "id"), ["kind"] = "pos", ["qty"] = h["qty"]!.DeepClone(),
                                    ["customerName"] = Str(h, "customerName"), ["until"] = Str(h, "until"),
                                }).ToArray()),
                            });
                        }
                        return Results.Json(new JsonObject { ["blocked"] = blocked });
                    default:
                        return Error(400, "invalid_action");
                }
            }
        });

        app.MapGet("/admin/staff/shifts", (HttpRequest req, string month) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            return Results.Json(clock.Shifts(who.Owner, month));
        });

        app.MapPost("/admin/staff/shifts/clock", async (HttpRequest req) =>
        {
            if (Caller(req) is not { } who) return Error(401, "no_session");
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject body) return Error(400, "invalid_request");
            // A manager clocks a named employee; without one the caller clocks itself.
            var sub = Str(body, "employeeSub") ?? who.Sub;
            return clock.Clock(who.Owner, sub, body);
        });

        return app;
    }

    private static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    internal sealed record Account(string Sub, string Owner);

    /// <summary>The account a bearer JWT names: sub, and custom:ownerId (the sub when absent).</summary>
    internal static Account? Caller(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.Ordinal) ? AccountOf(auth["Bearer ".Length..]) : null;
    }

    /// <summary>The account a JWT names: sub, and custom:ownerId (the sub when absent).</summary>
    internal static Account? AccountOf(string token)
    {
        try
        {
            if (ClaimsOf(token) is not { } c || c["sub"]?.GetValue<string>() is not { Length: > 0 } sub) return null;
            return new Account(sub, c["custom:ownerId"]?.GetValue<string>() ?? sub);
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>The claims of a JWT's payload, not verified; null when it has no payload or it doesn't parse.</summary>
    internal static JsonObject? ClaimsOf(string token)
    {
        var parts = token.Split('.');
        if (parts.Length < 2) return null;
        try
        {
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')))) as JsonObject;
        }
        catch (Exception e) when (e is JsonException or FormatException) { return null; }
    }
}

/// <summary>
/// The stand-in's stock of the till's goods: what it tracks, on hand per owner (every location draws on one
/// count), and the holds taken against it by key (a reservation, a layaway). Goods it does not track take any hold.
/// </summary>
public sealed class PosStock
{
    private static readonly ConditionalWeakTable<WebApplication, PosStock> Stocks = new();

    /// <summary>The goods the stand-in tracks, on hand for each owner at the start.</summary>
    private static readonly IReadOnlyDictionary<string, double> OnHand = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["item-jacket"] = 2, ["it-coat"] = 1,
    };

    private readonly Dictionary<string, (string Owner, (string Item, double Qty)[] Lines)> _holds = new(StringComparer.Ordinal);

    /// <summary>The one stock of a running stand-in, shared by the endpoints that hold goods.</summary>
    public static PosStock Of(WebApplication app) => Stocks.GetValue(app, _ => new PosStock());

    /// <summary>What is left of a tracked good after the holds; null for a good the stand-in does not track.</summary>
    public double? Available(string owner, string item)
    {
        lock (_holds)
            return OnHand.TryGetValue(item, out var onHand)
                ? onHand - _holds.Values.Where(h => h.Owner == owner).SelectMany(h => h.Lines).Where(l => l.Item == item).Sum(l => l.Qty)
                : null;
    }

    /// <summary>Takes a hold of all the lines, or none when a tracked good has less left than asked.</summary>
    public bool TryHold(string key, string owner, (string Item, double Qty)[] lines)
    {
        lock (_holds)
        {
            if (lines.GroupBy(l => l.Item).Any(g => Available(owner, g.Key) is { } left && left < g.Sum(l => l.Qty))) return false;
            _holds[key] = (owner, lines);
            return true;
        }
    }

    public void Release(string key)
    {
        lock (_holds) _holds.Remove(key);
    }
}
