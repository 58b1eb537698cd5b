using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosController;

/// <summary>
/// One till's <see cref="PosOrderController"/> as the program builds it from <see cref="PosControllerServices"/>:
/// the orders monitor over the signed-in owner of <see cref="OrdersRig"/> (moto's S3), the backend stand-in through
/// <see cref="MoneyApi"/>, the fiscal register of the hardware bridge stand-in behind the cloud relay, the till's shift
/// and receipt journals as <c>PosMode</c> gives them (<see cref="TillJournals"/>), and a refund saga store, in a folder
/// of its own.
/// </summary>
internal sealed class PosTill : IAsyncDisposable
{
    private readonly OrdersRig _rig;
    private readonly string _sagas;
    private readonly TillJournals _journals;

    public OrdersMonitorController Monitor { get; }
    public OrdersMonitorPosHost Host { get; }
    public RefundSagaStore RefundSagas { get; }
    public PosOrderController Controller { get; }

    private PosTill(OrdersRig rig, OrdersMonitorController monitor, OrdersMonitorPosHost host, string sagas,
        PosControllerServices services, TillJournals journals)
    {
        _rig = rig;
        _sagas = sagas;
        _journals = journals;
        Monitor = monitor;
        Host = host;
        RefundSagas = services.RefundSagas!;
        Controller = new PosOrderController(services);
    }

    public static async Task<PosTill> OpenAsync(OrdersRig rig, string station)
    {
        var storage = rig.Owner.Storage;
        var sessions = rig.Owner.Sessions;
        var owner = (await sessions.CurrentOwnerIdAsync())!;
        await storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{owner}/userprofile.json", PosSeat.Profile);
        var orders = new OrdersRepository(storage, sessions,
            async ct => await storage.DownloadTextAsync(rig.Brand.DataBucket, $"users/{owner}/orders.user.json", ct) ?? "{}",
            _ => Task.FromResult<(string, long)?>(null));
        var monitor = new OrdersMonitorController(orders, new LocationsRepository(storage, sessions),
            new MenuNamesRepository(storage, sessions), rig.Actions, new OrdersText(),
            new OrdersMonitorOptions(PollWhenNoLiveFeed: false), null);
        await monitor.StartAsync();
        var host = new OrdersMonitorPosHost(monitor);
        var sagas = Path.Combine(Path.GetTempPath(), "pos-till-" + Guid.NewGuid().ToString("N"));
        var me = new StaffIdentity(owner, "Nina", "cashier");
        var journals = await TillJournals.StartAsync(rig, sagas + "-journal", station, rig.Auth.Http());
        return new PosTill(rig, monitor, host, sagas, new PosControllerServices
        {
            Orders = host,
            Post = MoneyApi.Of(rig.Staff),
            OwnerId = async ct => (await sessions.CurrentOwnerIdAsync(ct))!,
            Staff = () => me,
            Menu = new MenuRepositorySource(new MenuRepository(storage, sessions)),
            Products = new ProductsRepositorySource(new ProductsRepository(storage, sessions)),
            Fiscal = new PosFiscalChannel(Cloud: rig.Relay),
            RefundSagas = new RefundSagaStore(sagas),
            ShiftJournal = () => journals.Shifts,
            ReceiptsJournal = () => journals.Receipts,
            ShiftLedger = journals.Ledger,
            StationId = station,
            HomeLocationId = () => OrdersRig.LocationId,
        }, journals);
    }

    /// <summary>The owner's order aggregate as the cloud keeps it (each order with its status and total), then a
    /// fresh read of the feed.</summary>
    public async Task<IReadOnlyList<OrderSummary>> ListAsync(params (string OrderId, string Status, double Total)[] listed)
    {
        var owner = (await _rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        var aggregate = new JsonObject();
        foreach (var (orderId, status, total) in listed)
            aggregate[orderId] = new JsonObject { ["o"] = "12", ["lo"] = OrdersRig.LocationId, ["st"] = status, ["t"] = total };
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, $"users/{owner}/orders.user.json", aggregate.ToJsonString());
        await Monitor.RefreshAsync();
        return [.. listed.Select(l => Monitor.Orders.Orders.Single(o => string.Equals(o.OrderId, l.OrderId, StringComparison.OrdinalIgnoreCase)))];
    }

    /// <summary>Opens the order's detail as the screen does, and waits until the host holds it.</summary>
    public async Task OpenDetailAsync(OrderSummary order)
    {
        Monitor.OpenOrder(order);
        await PosSeat.UntilAsync(() => string.Equals(Host.DetailOrder?.OrderId, order.OrderId, StringComparison.OrdinalIgnoreCase));
    }

    public async ValueTask DisposeAsync()
    {
        await Controller.DisposeAsync();
        await Monitor.DisposeAsync();
        _journals.Dispose();
        if (Directory.Exists(_sagas)) Directory.Delete(_sagas, true);
        try { Directory.Delete(_sagas + "-journal", true); } catch (IOException) { }
    }
}
