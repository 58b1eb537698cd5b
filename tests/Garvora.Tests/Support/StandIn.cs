using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Backend;
using Garvora.Core.Update;
using Microsoft.AspNetCore.Builder;

namespace Garvora.Tests.Support;

/// <summary>
/// The backend stand-in with the brand's CDN folder, reached by every host the code names (its API and CDN) as the
/// machine's network would reach them; each call is kept with the answer, for a test that checks what arrived.
/// </summary>
public sealed class StandIn : DelegatingHandler, IAsyncDisposable
{
    public sealed record Call(string Method, string Path, string Body, int Status, string Reply);

    private readonly WebApplication _app;
    private readonly Uri _url;
    public string Root { get; }
    public ConcurrentQueue<Call> Calls { get; } = new();

    private StandIn(WebApplication app, Uri url, string root) : base(new HttpClientHandler()) => (_app, _url, Root) = (app, url, root);

    public static async Task<StandIn> StartAsync()
    {
        var root = Directory.CreateTempSubdirectory("garvora-standin-").FullName;
        var (app, url) = await BackendHost.StartAsync(Path.Combine(root, "cdn"));
        return new StandIn(app, url, root);
    }

    public HttpClient Http() => new(this, disposeHandler: false);

    /// <summary>Takes the stand-in off the network: calls to it fail as to an unreachable host.</summary>
    public Task StopAsync() => _app.StopAsync();

    /// <summary>Publishes <paramref name="version"/> of <paramref name="app"/> for this platform and arch in the CDN
    /// folder, its manifest naming <paramref name="installer"/>'s hash; <paramref name="intact"/> false stores other bytes.</summary>
    public async Task PublishAsync(string app, string version, byte[] installer, bool intact = true)
    {
        var platform = OperatingSystem.IsWindows() ? "windows" : "linux";
        var arch = CdnReleases.Arch(OperatingSystem.IsWindows() ? CdnPlatform.Windows : CdnPlatform.Linux, RuntimeInformation.OSArchitecture)!;
        var folder = Directory.CreateDirectory(Path.Combine(Root, "cdn", platform, app)).FullName;
        await File.WriteAllBytesAsync(Path.Combine(folder, $"setup-{version}.bin"), intact ? installer : [.. installer, 0]);
        await File.WriteAllTextAsync(Path.Combine(folder, "latest.json"), new JsonObject
        {
            ["version"] = version,
            [platform == "windows" ? "installers" : "packages"] = new JsonObject
            {
                [arch] = new JsonObject
                {
                    ["url"] = $"https://cdn.garvora-com.example/{platform}/{app}/setup-{version}.bin",
                    ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(installer)),
                },
            },
        }.ToJsonString());
    }

    /// <summary>The first call that <paramref name="match"/>es, waited for while the code sends in the background.</summary>
    public async Task<Call> NextAsync(Func<Call, bool> match)
    {
        for (var i = 0; i < 100 && !Calls.Any(match); i++) await Task.Delay(50);
        return Assert.Single(Calls, c => match(c));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        var path = request.RequestUri!.AbsolutePath;
        request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = _url.Scheme, Host = _url.Host, Port = _url.Port }.Uri;
        var reply = await base.SendAsync(request, ct);
        await reply.Content.LoadIntoBufferAsync(ct);
        var text = reply.Content.Headers.ContentType?.MediaType == "application/json" ? await reply.Content.ReadAsStringAsync(ct) : "";
        Calls.Enqueue(new Call(request.Method.Method, path, body, (int)reply.StatusCode, text));
        return reply;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
