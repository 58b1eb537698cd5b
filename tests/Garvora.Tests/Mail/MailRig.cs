using Garvora.Backend;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Mail.Api;
using Garvora.Mail.Store;
using Microsoft.AspNetCore.Builder;

namespace Garvora.Tests.Mail;

/// <summary>The signed-in session the app hands the mail client: a bearer token naming the
/// caller, and the brand whose ApiBase points at the backend stand-in.</summary>
internal sealed class TestSession(string token, string apiBase) : ISessionProviding
{
    public BrandInfo Brand { get; } = new("garvora.test", apiBase, "", BrandCircuit.Aws, "", "", "", "", "", "", "", "");
    public Task<bool> IsSignedInAsync(CancellationToken ct = default) => Task.FromResult(true);
    public Task<string?> CurrentUserSubAsync(CancellationToken ct = default) => Task.FromResult<string?>(token);
    public Task<string?> CurrentIdTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(token);
    public Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default) => Task.FromResult<string?>(token);
    public Task<string?> CurrentRoleAsync(CancellationToken ct = default) => Task.FromResult<string?>("owner");
    public Task<string?> CurrentNameAsync(CancellationToken ct = default) => Task.FromResult<string?>(token);
    public Task<string?> CurrentEmailAsync(CancellationToken ct = default) => Task.FromResult<string?>(token);
}

/// <summary>The backend stand-in on a free port, and mail stores joined as the app joins them.</summary>
internal sealed class MailRig : IAsyncDisposable
{
    private readonly HttpClient _http = new();
    public required WebApplication App { get; init; }
    public required string ApiBase { get; init; }
    public string Root { get; } = Directory.CreateTempSubdirectory("garvora-mail-").FullName;

    public static async Task<MailRig> StartAsync()
    {
        var (app, baseUrl) = await BackendHost.StartAsync();
        return new MailRig { App = app, ApiBase = baseUrl.ToString().TrimEnd('/') };
    }

    /// <summary>A store for one user, its encrypted cache in a folder named after them.</summary>
    public MailStore StoreFor(string address, ISecretStore secrets)
    {
        var api = new MailApi(new HttpMailTransport(new TestSession(address, ApiBase), _http));
        var cache = new MailCache(Path.Combine(Root, address, "mail"), secrets);
        var temp = new MailTempFiles(Path.Combine(Root, address, "temp"));
        return new MailStore(api, cache, temp, new HttpMailBlobTransport(_http));
    }

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        _http.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
