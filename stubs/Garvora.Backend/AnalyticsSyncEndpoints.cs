// Stand-in for the product's own HTTP backend, which can't be had here: the back office's analytics syncs. POST
// /customers-sync and POST /finance-sync count an ask for the caller's owner and wait (up to five seconds) until the
// order pipeline stand-in, which reads the asks at GET /admin/analytics/sync/{owner}, has built that owner's
// customers.db or finance.db from the orders and receipts and reported it at PUT /admin/analytics/sync/{owner};
// the answer says whether the build caught up ({synced, ask}).
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class AnalyticsSyncEndpoints
{
    private static readonly string[] Kinds = ["customers", "finance"];

    public static WebApplication MapAnalyticsSyncEndpoints(this WebApplication app)
    {
        var gate = new object();
        var asked = new Dictionary<string, long>(StringComparer.Ordinal); // "owner/kind" → asks
        var built = new Dictionary<string, long>(StringComparer.Ordinal); // "owner/kind" → the ask last built

        foreach (var kind in Kinds)
            app.MapPost($"/{kind}-sync", async (HttpRequest req, CancellationToken ct) =>
            {
                if (StaffIndexEndpoints.Claims(req)?.Owner is not { } owner) return Results.Json(new JsonObject { ["error"] = "auth_required" }, statusCode: 401);
                long ask;
                lock (gate) ask = asked[owner + "/" + kind] = asked.GetValueOrDefault(owner + "/" + kind) + 1;
                var synced = false;
                for (var i = 0; i < 100 && !synced; i++)
                {
                    lock (gate) synced = built.GetValueOrDefault(owner + "/" + kind) >= ask;
                    if (!synced) await Task.Delay(50, ct);
                }
                return Results.Json(new JsonObject { ["synced"] = synced, ["ask"] = ask });
            });

        app.MapGet("/admin/analytics/sync/{owner}", (string owner) =>
        {
            lock (gate) return Results.Json(new JsonObject(Kinds.Select(k => KeyValuePair.Create(k, (JsonNode?)asked.GetValueOrDefault(owner + "/" + k)))));
        });
        app.MapPut("/admin/analytics/sync/{owner}", async (HttpRequest req, string owner) =>
        {
            if (StaffIndexEndpoints.Claims(req)?.Owner != owner || await JsonNode.ParseAsync(req.Body) is not JsonObject done)
                return Results.Json(new JsonObject { ["error"] = "forbidden" }, statusCode: 403);
            lock (gate)
                foreach (var kind in Kinds)
                    if (done[kind] is JsonValue v && v.TryGetValue<long>(out var ask))
                        built[owner + "/" + kind] = Math.Max(built.GetValueOrDefault(owner + "/" + kind), ask);
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        return app;
    }
}
