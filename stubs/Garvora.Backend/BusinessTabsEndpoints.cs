// Stand-in for the product's own HTTP backend: the back office's BusinessTabs calls. A marketplace order's
// action (POST /admin/integrations/{source}/order-action): the stand-in keeps each marketplace order's status in
// memory, moves it as the action says (accept and reject a new order, ready an accepted one, delivered a ready
// one; confirm-preorder leaves it) and refuses an action its status doesn't allow.
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class BusinessTabsEndpoints
{
    private static readonly string[] Sources = ["wolt", "glovo", "yandexeda"];

    /// <summary>The status an action needs and the one it leaves; null needs nothing, or leaves the status.</summary>
    private static readonly Dictionary<string, (string? From, string? To)> Moves = new()
    {
        ["accept"] = ("new", "in_progress"),
        ["reject"] = ("new", "cancelled"),
        ["ready"] = ("in_progress", "awaiting_pickup"),
        ["delivered"] = ("awaiting_pickup", "completed"),
        ["confirm-preorder"] = (null, null),
    };

    public static WebApplication MapBusinessTabsEndpoints(this WebApplication app)
    {
        var gate = new object();
        var statuses = new Dictionary<string, string>();

        app.MapPost("/admin/integrations/{source}/order-action", async (string source, HttpRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Headers.Authorization)) return Error(401, "auth_required");
            if (!Sources.Contains(source)) return Error(404, "unknown_source");
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? [];
            var location = body["locationId"]?.GetValue<string>();
            var order = body["orderId"]?.GetValue<string>();
            var action = body["action"]?.GetValue<string>() ?? "";
            if (location is null || order is null || !Moves.TryGetValue(action, out var move)) return Error(400, "bad_request");
            var key = $"{source}/{location}/{order}";
            lock (gate)
            {
                var status = statuses.GetValueOrDefault(key, "new");
                if (move.From is not null && move.From != status) return Error(422, $"order is {status}");
                if (move.To is not null) statuses[key] = move.To;
                return Results.Json(new JsonObject { ["ok"] = true, ["status"] = move.To });
            }
        });
        return app;
    }

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
}
