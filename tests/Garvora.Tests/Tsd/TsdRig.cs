using System.Text.Json.Nodes;
using Garvora.Backend;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;
using Garvora.Tsd;
using Garvora.Tsd.Shell;
using Microsoft.AspNetCore.Builder;

namespace Garvora.Tests.Tsd;

/// <summary>A signed-in staff session; its brand's API base is where the terminal's calls go. Its ID
/// token is an unsigned JWT naming the user's sub, which the backend stand-in reads.</summary>
internal sealed class TsdTestSession(string apiBase) : ISessionProviding
{
    private static readonly string IdToken = string.Join('.', new[] { """{"alg":"none"}""", """{"sub":"sub-1","custom:ownerId":"owner-1"}""" }
        .Select(s => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_'))) + ".";

    public BrandInfo Brand { get; set; } = Brands.Default with { ApiBase = apiBase };
    public Task<bool> IsSignedInAsync(CancellationToken ct = default) => Task.FromResult(true);
    public Task<string?> CurrentUserSubAsync(CancellationToken ct = default) => Task.FromResult<string?>("sub-1");
    public Task<string?> CurrentIdTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(IdToken);
    public Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default) => Task.FromResult<string?>("owner-1");
    public Task<string?> CurrentRoleAsync(CancellationToken ct = default) => Task.FromResult<string?>("storekeeper");
    public Task<string?> CurrentNameAsync(CancellationToken ct = default) => Task.FromResult<string?>("Test");
    public Task<string?> CurrentEmailAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}

/// <summary>The network as the OS reports it, switched by the test.</summary>
internal sealed class TestNetwork : INetworkSignals
{
    public bool IsAvailable { get; private set; } = true;
    public event Action? Changed;
    public void Set(bool up) { IsAvailable = up; Changed?.Invoke(); }
}

/// <summary>
/// The backend stand-in on a free port and the station joined as the start joins it: the runtime
/// on a fresh data folder, the registry and the shell controller, with the warehouse "main" chosen.
/// </summary>
internal sealed class TsdRig : IAsyncDisposable
{
    public required WebApplication App { get; init; }
    public required string ApiBase { get; init; }
    public required TsdTestSession Session { get; init; }
    public required TsdRuntime Runtime { get; init; }
    public required TestNetwork Network { get; init; }
    public TsdShellController? Shell { get; private set; }
    private string Root { get; init; } = "";

    public static async Task<TsdRig> StartAsync()
    {
        var (app, url) = await BackendHost.StartAsync();
        var apiBase = url.ToString().TrimEnd('/');
        var root = Directory.CreateTempSubdirectory("garvora-tsd-").FullName;
        var session = new TsdTestSession(apiBase);
        var network = new TestNetwork();
        var runtime = new TsdRuntime("tsd", new AppDataLayout(root), session, () => "en", "1.0", network: network);
        return new TsdRig { App = app, ApiBase = apiBase, Session = session, Runtime = runtime, Network = network, Root = root };
    }

    /// <summary>Starts the shell and enters the warehouse "main" (the snapshot is read on entry).</summary>
    public async Task<TsdShellController> ShellAsync(OperationRegistry? registry = null)
    {
        var shell = new TsdShellController(Runtime, new TsdHost("tsd"), "en", registry ?? new OperationRegistry(), new MemoryTsdShellPrefs());
        await shell.StartAsync();
        if (shell.Phase is TsdPhase.PickWarehouse pick) await shell.PickWarehouseAsync(pick.Warehouses.First(w => w.Id == "main"));
        return Shell = shell;
    }

    /// <summary>A product created through the catalog endpoint, as the terminal creates one.</summary>
    public async Task<string> CreateProductAsync(string name, string barcode, double? price = null)
    {
        var r = await Runtime.Api.PostJsonAsync("catalog/create",
            new JsonObject { ["userId"] = "owner-1", ["wh"] = "main", ["name"] = name, ["code"] = barcode, ["unit"] = "pcs", ["price"] = price },
            o => (string)o["product"]!["id"]!);
        return ((TsdApiResult<string>.Ok)r).Value;
    }

    /// <summary>The stock of a product in a warehouse, as the next snapshot reads it.</summary>
    public async Task<double> StockAsync(string warehouseId, string productId)
    {
        var page = await Runtime.Api.PageAsync(warehouseId, null);
        return ((TsdApiResult<TsdSnapshotPage>.Ok)page).Value.StockList.FirstOrDefault(r => r.ProductId == productId)?.Qty ?? 0;
    }

    /// <summary>Waits until the session's queued commands have gone out, as a user pressing «post» later would.</summary>
    public static async Task DrainedAsync(TsdSessionClient client, string sessionId)
    {
        for (var i = 0; i < 100 && (await client.QueuedAsync(sessionId)).Count > 0; i++) await Task.Delay(50);
    }

    public static ScanEvent Scan(string code) => new(code, null, ScanSource.Broadcast, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    public async ValueTask DisposeAsync()
    {
        Shell?.Dispose();
        Runtime.Dispose();
        await App.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
