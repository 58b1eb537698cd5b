using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;
using Garvora.Tsd;
using Garvora.Tsd.Shell;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Tsd;

/// <summary>
/// A staff member signed in on moto's Cognito with the backend stand-in (<see cref="AuthRig"/>) and the station
/// joined as the start joins it: the runtime on a fresh data folder, the registry and the shell controller, with
/// the warehouse "main" chosen.
/// </summary>
internal sealed class TsdRig : IAsyncDisposable
{
    public required AuthRig Auth { get; init; }
    public required string OwnerId { get; init; }
    public required TsdRuntime Runtime { get; init; }
    public TsdShellController? Shell { get; private set; }
    private string Root { get; init; } = "";

    public static async Task<TsdRig> StartAsync()
    {
        var auth = await AuthRig.StartAsync();
        var session = (await auth.OwnerAsync()).Sessions;
        var root = Directory.CreateTempSubdirectory("garvora-tsd-").FullName;
        var runtime = new TsdRuntime("tsd", new AppDataLayout(root), session, () => "en", "1.0", http: auth.Http());
        return new TsdRig { Auth = auth, OwnerId = (await session.CurrentOwnerIdAsync())!, Runtime = runtime, Root = root };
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
            new JsonObject { ["userId"] = OwnerId, ["wh"] = "main", ["name"] = name, ["code"] = barcode, ["unit"] = "pcs", ["price"] = price },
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
        await Auth.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
