// Stand-in for the product's own HTTP backend: the error telemetry intake (POST /telemetry/errors
// and /telemetry/errors/v2 keep each batch received, answering with how many events it took; the
// flag projection GET /telemetry/errors/policy is one the stand-in does not have) and the brand's
// update CDN (GET /windows/… and /linux/…: the manifests and installers in the folder it is given).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class TelemetryEndpoints
{
    public static WebApplication MapTelemetryEndpoints(this WebApplication app, string? cdnFolder)
    {
        var received = new ConcurrentQueue<JsonObject>();
        async Task<IResult> Take(HttpRequest req)
        {
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject { } batch || batch["events"] is not JsonArray events)
                return Results.Json(new JsonObject { ["error"] = "invalid_batch" }, statusCode: 400);
            received.Enqueue(batch);
            return Results.Json(new JsonObject { ["accepted"] = events.Count });
        }
        app.MapPost("/telemetry/errors", Take);
        app.MapPost("/telemetry/errors/v2", Take);
        app.MapGet("/telemetry/errors/policy", () => Results.NotFound());

        IResult File(string platform, string path)
        {
            if (cdnFolder is null || path.Split('/').Contains("..")) return Results.NotFound();
            var file = Path.Combine(cdnFolder, platform, path);
            return System.IO.File.Exists(file)
                ? Results.File(file, file.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream")
                : Results.NotFound();
        }
        app.MapGet("/windows/{**path}", (string path) => File("windows", path));
        app.MapGet("/linux/{**path}", (string path) => File("linux", path));
        return app;
    }
}
