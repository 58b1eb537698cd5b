// Stand-in for the LAN hardware bridge: the till's (019 Pos) print queue. The till's document jobs
// (POST /print with {opId, document, role, deviceId?, intent?}; raw encoded jobs {jobId, bytes} go on
// to the bridge's own /print) print on the bridge's printer of that role, and one addressed to a
// device the bridge doesn't have is held in its dead-letter queue (202, queued): GET /jobs lists what
// it holds, DELETE /jobs/{opId} discards one (404 when it holds none). A repeated opId is deduped.
// It prints nothing.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.LanBridge.Stub;

public static class PrintQueueEndpoints
{
    /// <summary>The devices the bridge drives, by id, with their role.</summary>
    private static readonly IReadOnlyDictionary<string, string> Devices = new Dictionary<string, string>
    {
        ["receipt-1"] = "receipt_printer",
        ["label-1"] = "label_printer",
    };

    public static WebApplication MapPrintQueueEndpoints(this WebApplication app, Func<HttpRequest, bool> paired)
    {
        var printed = new ConcurrentDictionary<string, JsonObject>(StringComparer.Ordinal);
        var held = new ConcurrentDictionary<string, JsonObject>(StringComparer.Ordinal);

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path != "/print" || !HttpMethods.IsPost(ctx.Request.Method)) { await next(); return; }
            ctx.Request.EnableBuffering();
            JsonObject? job;
            try { job = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
            catch (JsonException) { job = null; }
            ctx.Request.Body.Position = 0;
            if (job?["document"] is not JsonObject) { await next(); return; }
            if (!paired(ctx.Request)) { await Results.Json(new JsonObject { ["error"] = "not paired" }, statusCode: 401).ExecuteAsync(ctx); return; }
            var opId = Str(job, "opId");
            var role = Str(job, "role") ?? "receipt_printer";
            var deviceId = Str(job, "deviceId");
            IResult result;
            if (opId is null) result = Results.Json(new JsonObject { ["error"] = "bad job" }, statusCode: 400);
            else if (printed.ContainsKey(opId)) result = Results.Json(new JsonObject { ["deduped"] = true });
            // A named device outranks the role the job carries.
            else if (deviceId is null ? Devices.Values.Contains(role) : Devices.ContainsKey(deviceId))
            {
                printed[opId] = job;
                held.TryRemove(opId, out _);
                result = Results.Json(new JsonObject { ["printed"] = true });
            }
            else
            {
                // Held for the operator: each resend counts as another failed attempt.
                var row = held.AddOrUpdate(opId,
                    _ => new JsonObject
                    {
                        ["opId"] = opId, ["deviceId"] = deviceId, ["role"] = role,
                        ["openDrawer"] = job["document"]?["openDrawer"]?.GetValue<bool>() == true,
                        ["created"] = DateTimeOffset.UtcNow.ToString("O"), ["attempts"] = 1,
                        ["lastErr"] = "no such printer: " + (deviceId ?? role), ["status"] = "failed",
                    },
                    (_, old) => { old["attempts"] = old["attempts"]!.GetValue<int>() + 1; return old; });
                result = Results.Json(new JsonObject { ["queued"] = true }, statusCode: 202);
            }
            await result.ExecuteAsync(ctx);
        });

        app.MapGet("/jobs", (HttpRequest req) => !paired(req)
            ? Results.Json(new JsonObject { ["error"] = "not paired" }, statusCode: 401)
            : Results.Json(new JsonObject { ["pending"] = new JsonArray(held.Values.Select(j => j.DeepClone()).ToArray()) }));

        app.MapDelete("/jobs/{opId}", (HttpRequest req, string opId) => !paired(req)
            ? Results.Json(new JsonObject { ["error"] = "not paired" }, statusCode: 401)
            : held.TryRemove(opId, out _) ? Results.Json(new JsonObject { ["cancelled"] = opId })
            : Results.Json(new JsonObject { ["error"] = "no such job" }, statusCode: 404));
        return app;
    }

    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
}
