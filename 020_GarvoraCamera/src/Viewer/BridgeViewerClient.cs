/*
 * Fetches camera and recording lists from the relay and builds relay URLs for live and segment
 * streams. Both list calls go through GetAsync, which adds a Bearer token from the BridgeConfig
 * and returns the body text. On any non-success reply it throws an HttpRequestException carrying
 * the status. ParseCameras or RecordingsCodec.Parse then turn that text into DTOs. The HttpClient
 * is obtained from a factory on each call and defaults to BridgeConfig.Client with a 10 s timeout.
 */
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Camera.Data;

namespace Garvora.Camera.Viewer;

/// Client for the relay's bridge control plane:
///     GET /cameras -> {"cameras":[{cameraId,name,video,online,lastSeenMs}...]}
///     GET /camera/{id}/recordings
public sealed class BridgeViewerClient
{
    private readonly Func<BridgeConfig, HttpClient> _clientFor;

    public BridgeViewerClient(Func<BridgeConfig, HttpClient>? clientFor = null)
    {
        // 10 s so an unreachable relay fails fast.
        _clientFor = clientFor ?? (b => b.Client(TimeSpan.FromSeconds(10)));
    }

    public async Task<IReadOnlyList<CameraDto>> ListCamerasAsync(BridgeConfig bridge, CancellationToken ct = default)
        => ParseCameras(await GetAsync(bridge, bridge.BaseUrl + "/cameras", ct).ConfigureAwait(false));

    public async Task<RecordingsDto> ListRecordingsAsync(BridgeConfig bridge, string cameraId, CancellationToken ct = default) =>
        RecordingsCodec.Parse(await GetAsync(bridge, bridge.BaseUrl + "/camera/" + Uri.EscapeDataString(cameraId) + "/recordings", ct).ConfigureAwait(false));

    private async Task<string> GetAsync(BridgeConfig bridge, string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bridge.Token);
        using var resp = await _clientFor(bridge).SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}", null, resp.StatusCode);
        return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    public static IReadOnlyList<CameraDto> ParseCameras(string raw)
    {
        // A body that is not a JSON object throws FormatException; an object without a cameras
        // array yields an empty list.
        var root = Json.ParseObject(raw) ?? throw new FormatException("cameras: not a JSON object");
        var list = new List<CameraDto>();
        if (root["cameras"] is JsonArray arr)
            foreach (var node in arr)
            {
                // Non-object entries and entries without cameraId are skipped. A missing name
                // becomes empty, online becomes false and lastSeenMs becomes 0.
                if (node is not JsonObject o) continue;
                var id = Json.Content(Json.Prim(o, "cameraId"));
                if (id == null) continue;
                list.Add(new CameraDto(
                    CameraId: id,
                    Name: Json.Content(Json.Prim(o, "name")) ?? "",
                    Online: Json.BoolOf(o, "online") ?? false,
                    LastSeenMs: Json.LongOf(o, "lastSeenMs") ?? 0,
                    Video: Json.Str(o, "video")));
            }
        return list;
    }

    /// Absolute URL of a camera's live stream on the relay.
    public static string LiveUrl(BridgeConfig b, string cameraId) =>
        b.BaseUrl + "/camera/" + Uri.EscapeDataString(cameraId) + "/live";

    public static string SegmentUrl(BridgeConfig b, string cameraId, string file) =>
        b.BaseUrl + "/camera/" + Uri.EscapeDataString(cameraId) + "/segment/" + file;
}
