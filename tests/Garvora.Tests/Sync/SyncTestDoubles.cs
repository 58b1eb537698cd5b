using System.Net;
using System.Net.Sockets;
using Garvora.Core.Config;
using Garvora.Core.Session;
using Garvora.Core.Storage;

namespace Garvora.Tests.Sync;

/// <summary>A signed-in staff session whose brand's API base is the backend stand-in.</summary>
internal sealed class TestSessions(Uri apiBase) : ISessionProviding
{
    public BrandInfo Brand { get; } = Brands.Default with { ApiBase = apiBase.ToString().TrimEnd('/') };
    public Task<bool> IsSignedInAsync(CancellationToken ct = default) => Task.FromResult(true);
    public Task<string?> CurrentUserSubAsync(CancellationToken ct = default) => Task.FromResult<string?>("sub-1");
    public Task<string?> CurrentIdTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>("id-token");
    public Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default) => Task.FromResult<string?>("owner-1");
    public Task<string?> CurrentRoleAsync(CancellationToken ct = default) => Task.FromResult<string?>("cashier");
    public Task<string?> CurrentNameAsync(CancellationToken ct = default) => Task.FromResult<string?>("Test");
    public Task<string?> CurrentEmailAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}

/// <summary>Writes objects to the backend stand-in's orders bucket over HTTP.</summary>
internal sealed class HttpOrdersBucket(Uri baseUrl) : IS3Storing
{
    private static readonly HttpClient Http = new();

    public async Task UploadTextAsync(string bucket, string key, string content, CancellationToken ct = default)
    {
        using var resp = await Http.PutAsync(new Uri(baseUrl, $"sync/storage/{bucket}/{key}"), new StringContent(content), ct);
        resp.EnsureSuccessStatusCode();
    }

    public Task<string?> DownloadTextAsync(string bucket, string key, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string?> GetPublicAsync(string url, CancellationToken ct = default) => throw new NotSupportedException();
    public string? PeekText(string bucket, string key) => null;
    public string? PeekPublic(string url) => null;
}

internal static class SyncTestNet
{
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "garvora-sync-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
