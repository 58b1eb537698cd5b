// Stand-in for the LAN hardware bridge (the PC agent in front of the label printers), which can't
// be had here: a minimal HTTPS host on 127.0.0.1 with a self-signed certificate. It pairs a device
// by PIN and hands it a bearer token (POST /pair, /pair/abandon), and takes print jobs under that
// token (POST /print), keeping what it "printed" in memory. It prints nothing. Its camera and EGAIS
// sides are in CameraEndpoints.cs and EgaisEndpoints.cs.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Garvora.LanBridge.Stub;

public sealed class LanBridgeStub : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _pin;
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly ConcurrentDictionary<string, byte[]> _printed = new();
    private X509Certificate2 _cert = NewCertificate();

    private LanBridgeStub(string pin)
    {
        _pin = pin;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0,
            l => l.UseHttps(h => h.ServerCertificateSelector = (_, _) => _cert)));
        _app = builder.Build();
        _app.MapPost("/pair", Pair);
        _app.MapPost("/pair/abandon", (HttpRequest req) =>
            TokenOf(req) is { } t && _tokens.TryRemove(t, out _) ? Results.NoContent() : Results.Unauthorized());
        _app.MapPost("/print", Print);
        _app.MapCameraEndpoints(req => TokenOf(req) is { } t && _tokens.ContainsKey(t));
        Egais = _app.MapEgaisEndpoints(req => TokenOf(req) is { } t && _tokens.ContainsKey(t));
        _app.MapPosDeviceEndpoints(req => TokenOf(req) is { } t && _tokens.ContainsKey(t));
        _app.MapPrintQueueEndpoints(req => TokenOf(req) is { } t && _tokens.ContainsKey(t));
    }

    /// <summary>Starts a bridge on a free loopback port that pairs with <paramref name="pin"/>.</summary>
    public static async Task<LanBridgeStub> StartAsync(string pin = "123456")
    {
        var stub = new LanBridgeStub(pin);
        await stub._app.StartAsync();
        // Ready once it has completed a TLS handshake: a process's first one is slow to set up, and
        // on a busy machine that would eat into the pairing probe's own deadline.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(stub.Host, stub.Port);
        await using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync(stub.Host);
        return stub;
    }

    public string Host => "127.0.0.1";
    public int Port => new Uri(_app.Urls.First()).Port;

    /// <summary>SHA-256 of the certificate the bridge presents now, uppercase hex.</summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(_cert.RawData));

    /// <summary>The EGAIS transport module behind the bridge.</summary>
    public EgaisUtm Egais { get; }

    /// <summary>Jobs taken, by job id.</summary>
    public IReadOnlyDictionary<string, byte[]> Printed => _printed;

    /// <summary>The bridge comes back with a new identity: every later handshake presents a new certificate.</summary>
    public void RotateCertificate() => _cert = NewCertificate();

    private async Task<IResult> Pair(HttpRequest req)
    {
        var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
        if ((string?)body?["pin"] != _pin) return Results.Json(new { error = "wrong pin" }, statusCode: 401);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _tokens[token] = true;
        return Results.Json(new { token, fingerprint = Fingerprint });
    }

    private async Task<IResult> Print(HttpRequest req)
    {
        if (TokenOf(req) is not { } t || !_tokens.ContainsKey(t))
            return Results.Json(new { error = "not paired" }, statusCode: 401);
        var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
        var jobId = (string?)body?["jobId"];
        var bytes = (string?)body?["bytes"];
        if (jobId is null || bytes is null) return Results.Json(new { error = "bad job" }, statusCode: 400);
        return Results.Json(new { outcome = _printed.TryAdd(jobId, Convert.FromBase64String(bytes)) ? "printed" : "deduped" });
    }

    private static string? TokenOf(HttpRequest req) =>
        req.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;

    private static X509Certificate2 NewCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=garvora-lan-bridge-stub", key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Re-imported so the private key is usable by the TLS stack on every platform.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
