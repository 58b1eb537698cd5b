// Stand-in for the hardware bridge program running on this PC, which can't be had here: a plain HTTP host on
// 127.0.0.1 on the first free port of those the till probes (9100–9109). It names itself at GET /health, lists
// the locations it is linked to at GET /local/info ({links: [{locationId, hasCloud}]}, from its own state) and its
// devices at GET /v1/devices (snake_case rows with a status). POST /local/pair {code, name} redeems a pairing code
// with the backend it is given (POST /api/v1/bridge/pair-redeem): a code the backend minted links that location,
// once; a code it refuses is a 400; a backend that does not answer is a 503 "offline". The till's devices (the card
// terminal's /terminal/* routes, the customer display, the scale) are the LAN bridge stand-in's PosDeviceEndpoints,
// served here without a token (PosDevices.For(Port) holds them). It drives no device.
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Garvora.LanBridge.Stub;

namespace Garvora.HardwareBridge.Stub;

public sealed class LocalBridgeStub : IAsyncDisposable
{
    public const string Service = "garvora-hardware-bridge";
    private readonly WebApplication _app;
    private readonly HttpClient _http = new();
    private readonly Uri _backend;
    private readonly object _gate = new();
    private readonly List<string> _links = [];

    /// <summary>The devices attached, as (id, kind, role, state).</summary>
    public List<(string Id, string Kind, string Role, string State)> Devices { get; } = [];

    public string BridgeId { get; } = "br-" + Guid.NewGuid().ToString("N")[..8];
    public string HostName { get; }

    private LocalBridgeStub(int port, Uri backend, string hostName)
    {
        _backend = backend;
        HostName = hostName;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        _app = builder.Build();
        _app.MapGet("/health", () => Results.Json(new JsonObject { ["service"] = Service, ["bridgeId"] = BridgeId }));
        _app.MapGet("/local/info", () =>
        {
            lock (_gate)
                return Results.Json(new JsonObject
                {
                    ["bridgeId"] = BridgeId, ["hostname"] = HostName,
                    ["links"] = new JsonArray(_links.Select(l => (JsonNode?)new JsonObject { ["locationId"] = l, ["hasCloud"] = true }).ToArray()),
                });
        });
        _app.MapGet("/v1/devices", () =>
        {
            lock (_gate)
                return Results.Json(new JsonObject
                {
                    ["devices"] = new JsonArray(Devices.Select(d => (JsonNode?)new JsonObject
                    {
                        ["id"] = d.Id, ["name"] = d.Id, ["kind"] = d.Kind, ["role"] = d.Role, ["status"] = new JsonObject { ["state"] = d.State },
                    }).ToArray()),
                });
        });
        _app.MapPost("/local/pair", Pair);
        // The till on this PC reaches the devices over loopback without a pairing token.
        _app.MapPosDeviceEndpoints(_ => true);
    }

    /// <summary>Starts the bridge on the first free port of 9100–9109, redeeming codes with <paramref name="backend"/>.</summary>
    public static async Task<LocalBridgeStub> StartAsync(Uri backend, string hostName = "POS-01")
    {
        for (var port = 9100; port <= 9109; port++)
        {
            var stub = new LocalBridgeStub(port, backend, hostName);
            try
            {
                await stub._app.StartAsync();
                return stub;
            }
            catch (IOException) { await stub.DisposeAsync(); }
            catch (SocketException) { await stub.DisposeAsync(); }
        }
        throw new InvalidOperationException("no free bridge port in 9100-9109");
    }

    public int Port => new Uri(_app.Urls.First()).Port;

    /// <summary>The locations this bridge is linked to.</summary>
    public IReadOnlyList<string> Links { get { lock (_gate) return [.. _links]; } }

    private async Task<IResult> Pair(HttpRequest req)
    {
        if (await JsonNode.ParseAsync(req.Body) is not JsonObject b || (string?)b["code"] is not { Length: > 0 } code)
            return Results.Json(new JsonObject { ["ok"] = false, ["errorCode"] = "validation" }, statusCode: 400);
        HttpResponseMessage reply;
        try
        {
            JsonArray devices;
            lock (_gate) devices = new JsonArray(Devices.Select(d => (JsonNode?)new JsonObject { ["kind"] = d.Kind }).ToArray());
            reply = await _http.PostAsJsonAsync(new Uri(_backend, "api/v1/bridge/pair-redeem"), new JsonObject
            {
                ["code"] = code, ["bridgeId"] = BridgeId, ["hostname"] = HostName, ["name"] = (string?)b["name"], ["devices"] = devices,
            });
        }
        catch (HttpRequestException) { return Results.Json(new JsonObject { ["ok"] = false, ["errorCode"] = "offline" }, statusCode: 503); }
        using (reply)
        {
            var answer = await reply.Content.ReadFromJsonAsync<JsonObject>();
            if (!reply.IsSuccessStatusCode)
                return Results.Json(new JsonObject { ["ok"] = false, ["errorCode"] = (string?)answer?["errorCode"] ?? "refused" },
                    statusCode: (int)reply.StatusCode == 400 ? 400 : 502);
            var location = (string)answer!["locationId"]!;
            lock (_gate) if (!_links.Contains(location)) _links.Add(location);
            return Results.Json(new JsonObject { ["ok"] = true, ["locationId"] = location });
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        _http.Dispose();
    }
}
