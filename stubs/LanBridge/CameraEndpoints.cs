// Camera part of the LAN bridge stand-in: the registry a paired camera heartbeats into
// (POST /camera/register), the viewer's camera list (GET /cameras), and the relay of a camera's
// recordings, segments and live stream (GET /camera/{id}/recordings, /camera/{id}/segment/{file},
// /camera/{id}/live) to the address the camera registered, over TLS pinned to the fingerprint it
// registered, carrying its proxy token. In memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.LanBridge.Stub;

public static class CameraEndpoints
{
    /// <summary>A camera that has not beaten for this long shows offline.</summary>
    public const long OnlineMs = 90_000;

    private sealed record Camera(string CameraId, string Name, string BaseUrl, string? CertFingerprint,
        string? ProxyToken, long LastSeenMs)
    {
        // Video reaches a viewer only through a camera that gave both its pin and its token.
        public string Video => CertFingerprint is null || ProxyToken is null ? "camera_pair_tls_required" : "tls";
    }

    /// <param name="paired">Whether a request carries a token this bridge handed out.</param>
    public static WebApplication MapCameraEndpoints(this WebApplication app, Func<HttpRequest, bool> paired)
    {
        var cameras = new ConcurrentDictionary<string, Camera>();
        long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        app.MapPost("/camera/register", async (HttpRequest req) =>
        {
            if (!paired(req)) return Results.Json(new { error = "not paired" }, statusCode: 401);
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            var id = (string?)body?["cameraId"];
            var baseUrl = (string?)body?["baseUrl"];
            if (id is null || baseUrl is null) return Results.Json(new { error = "bad registration" }, statusCode: 400);
            var cam = cameras[id] = new Camera(id, (string?)body!["name"] ?? "", baseUrl,
                (string?)body["certFingerprint"], (string?)body["proxyToken"], Now());
            return Results.Json(new { ok = true, videoTls = true, video = cam.Video });
        });

        app.MapGet("/cameras", (HttpRequest req) => !paired(req)
            ? Results.Json(new { error = "not paired" }, statusCode: 401)
            : Results.Json(new
            {
                cameras = cameras.Values.OrderBy(c => c.Name).Select(c => new
                {
                    cameraId = c.CameraId, name = c.Name, video = c.Video,
                    online = Now() - c.LastSeenMs < OnlineMs, lastSeenMs = c.LastSeenMs,
                }),
            }));

        app.MapGet("/camera/{id}/recordings", (HttpContext ctx, string id) => Relay(ctx, cameras, id, "/recordings"));
        app.MapGet("/camera/{id}/segment/{file}", (HttpContext ctx, string id, string file) =>
            Relay(ctx, cameras, id, "/segment/" + Uri.EscapeDataString(file)));
        app.MapGet("/camera/{id}/live", (HttpContext ctx, string id) => Relay(ctx, cameras, id, "/live"));
        return app;

        async Task Relay(HttpContext ctx, ConcurrentDictionary<string, Camera> all, string id, string path)
        {
            if (!paired(ctx.Request)) { ctx.Response.StatusCode = 401; return; }
            if (!all.TryGetValue(id, out var cam)) { ctx.Response.StatusCode = 404; return; }
            if (cam.Video != "tls") { ctx.Response.StatusCode = 409; return; }
            using var handler = new SocketsHttpHandler();
            handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null
                && string.Equals(Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())), cam.CertFingerprint,
                    StringComparison.OrdinalIgnoreCase);
            using var http = new HttpClient(handler);
            using var fwd = new HttpRequestMessage(HttpMethod.Get, cam.BaseUrl + path);
            fwd.Headers.TryAddWithoutValidation("x-proxy-token", cam.ProxyToken);
            if (ctx.Request.Headers.Range.Count > 0) fwd.Headers.TryAddWithoutValidation("Range", ctx.Request.Headers.Range.ToString());
            try
            {
                using var resp = await http.SendAsync(fwd, HttpCompletionOption.ResponseHeadersRead);
                ctx.Response.StatusCode = (int)resp.StatusCode;
                ctx.Response.ContentType = resp.Content.Headers.ContentType?.ToString();
                if (resp.Content.Headers.ContentRange is { } range) ctx.Response.Headers.ContentRange = range.ToString();
                // The live stream runs until the viewer goes: its leaving ends the copy.
                await resp.Content.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
            }
            catch (HttpRequestException) { ctx.Response.StatusCode = 502; }
            catch (OperationCanceledException) { }
        }
    }
}
