/*
 * Builds a complete till around the shared OrdersRig and plays the screen's part for its checkout.
 * OpenAsync seeds the owner's profile, starts an orders monitor over the owner's order aggregate
 * and starts the till journals in a fresh temp directory. It then wires a PosOrderController whose
 * services all point at the rig. The constructor builds the checkout and taking hosts over that
 * controller and starts the checkout. The checkout port members forward to the monitor, to
 * TillAnswers or to the optional card flow, or do nothing. DisposeAsync tears the parts down and
 * deletes the temp directory.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using Garvora.Orders.Taking;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Tests.Orders;
using Garvora.Tests.PosTill;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Tests.PosHost;

/// <summary>
/// One till as the program joins it over the signed-in owner of <see cref="OrdersRig"/>: the orders monitor on
/// moto's S3, <see cref="PosOrderController"/> from <see cref="PosControllerServices"/> over the real clients and
/// the backend stand-in, and its <see cref="TakingHost"/> and <see cref="CheckoutHost"/>. The seat stands in for
/// the till's screen: it is the checkout's ports (its approvals and limits answered as the till's by
/// <see cref="TillAnswers"/>), and its card terminal is the bridge's, charged through <see cref="CardChargeFlow"/>.
/// The controller has the till's shift and receipt journals (<see cref="TillJournals"/>), as <c>PosMode</c> gives them.
/// </summary>
internal sealed class PosSeat : ICheckoutPorts, IAsyncDisposable
{
    /// <summary>
    /// OpenAsync uploads this profile before the monitor starts, overwriting any profile an earlier
    /// seat wrote. It declares a single active location.
    /// </summary>
    public const string Profile =
        """{"name":"Nord","email":"owner@example.com","locations":{"loc-1":{"name":"Nord","domainName":"cafe-nord","active":true,"status":"active"}}}""";

    private readonly OrdersRig _rig;
    private readonly BridgeTerminalClient? _terminal;
    private readonly CardChargeFlow? _card;
    private readonly StaffIdentity _me;
    private readonly TillJournals _journals;
    private readonly string _dir;

    public OrdersMonitorController Monitor { get; }
    public PosOrderController Controller { get; }
    public TakingHost Taking { get; }
    public CheckoutHost Checkout { get; }
    public List<string> Flashes { get; } = [];
    public TillAnswers Answers { get; }

    private PosSeat(OrdersRig rig, OrdersMonitorController monitor, StaffIdentity me, PosControllerServices services,
        PosControllerOptions? options, BridgeTerminalClient? terminal, TillJournals journals, string dir)
    {
        _rig = rig;
        _me = me;
        _journals = journals;
        _dir = dir;
        Answers = new TillAnswers(rig);
        Monitor = monitor;
        Controller = new PosOrderController(services, options);
        // Order matters here. The checkout needs the controller, and the taking host reads
        // Checkout.IsPaying and hands orders over through Checkout.HandOverAfterPay, so Checkout
        // must exist before Taking.
        Checkout = new CheckoutHost(Controller, this);
        Taking = new TakingHost(Controller, () => Checkout.IsPaying, () => monitor.Orders.Orders, monitor.OrderFolder,
            Checkout.HandOverAfterPay);
        _terminal = terminal;
        // Without a terminal there is no card flow, so StartCardCharge returns false and CardBusy
        // is false. An approved card charge starts CardApprovedAsync on the checkout without
        // awaiting it.
        if (terminal is not null)
            _card = new CardChargeFlow(terminal, new MemoryJournalStorage(),
                (req, opId, payment, tip) => _ = Checkout.CardApprovedAsync(req, opId, payment, tip));
        // The checkout starts only after the card flow is wired, so every port it can call is in
        // place.
        Checkout.Start();
    }

    public static async Task<PosSeat> OpenAsync(OrdersRig rig, string station, PosControllerOptions? options = null,
        Func<string, PosVoidPolicy>? voidPolicy = null, BridgeTerminalClient? terminal = null)
    {
        var storage = rig.Owner.Storage;
        var sessions = rig.Owner.Sessions;
        var owner = (await sessions.CurrentOwnerIdAsync())!;
        await storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{owner}/userprofile.json", Profile);
        // The repository reads the aggregate from the owner's orders.user.json and falls back to
        // an empty object when the download yields null. The second delegate always answers null.
        var orders = new OrdersRepository(storage, sessions,
            async ct => await storage.DownloadTextAsync(rig.Brand.DataBucket, $"users/{owner}/orders.user.json", ct) ?? "{}",
            _ => Task.FromResult<(string, long)?>(null));
        var monitor = new OrdersMonitorController(orders, new LocationsRepository(storage, sessions),
            new MenuNamesRepository(storage, sessions), rig.Actions, new OrdersText(),
            new OrdersMonitorOptions(PollWhenNoLiveFeed: false), null);
        await monitor.StartAsync();
        var me = new StaffIdentity(owner, "Nina", "waiter");
        // Each seat gets its own temp directory, so two seats opened in one test never share
        // journal files.
        var dir = Directory.CreateTempSubdirectory("pos-seat-").FullName;
        var journals = await TillJournals.StartAsync(rig, dir, station, rig.Auth.Http());
        // The staff member is fixed as the waiter identity and the home location is the rig's.
        // Both journals are handed over through delegates that read the started TillJournals.
        return new PosSeat(rig, monitor, me, new PosControllerServices
        {
            Orders = new OrdersMonitorPosHost(monitor),
            Post = MoneyApi.Of(rig.Staff),
            OwnerId = async ct => (await sessions.CurrentOwnerIdAsync(ct))!,
            Staff = () => me,
            Menu = new MenuRepositorySource(new MenuRepository(storage, sessions)),
            Products = new ProductsRepositorySource(new ProductsRepository(storage, sessions)),
            VoidPolicyOf = voidPolicy,
            ShiftJournal = () => journals.Shifts,
            ReceiptsJournal = () => journals.Receipts,
            ShiftLedger = journals.Ledger,
            StationId = station,
            HomeLocationId = () => OrdersRig.LocationId,
        }, options, terminal, journals, dir);
    }

    /// <summary>The owner's order aggregate as the cloud keeps it, then a fresh read of the feed.</summary>
    public async Task ListAsync(string orderId, string status)
    {
        var owner = (await _rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // The upload replaces the whole aggregate with this one order, so listing a second order
        // drops the first. The row places it at the rig's location and table T1 with the given
        // status.
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, $"users/{owner}/orders.user.json", new JsonObject
        {
            [orderId] = new JsonObject { ["o"] = "12", ["lo"] = OrdersRig.LocationId, ["st"] = status, ["q"] = "T1", ["qn"] = "Table 1", ["t"] = 6 },
        }.ToJsonString());
        await Monitor.RefreshAsync();
    }

    /// <summary>A dish as the menu lists it.</summary>
    public static CdnMenuItem Dish(string id, string name, double price) => new() { Id = id, Name = name, Price = price };

    /// <summary>
    /// The condition is checked before any delay, so one that already holds returns at once.
    /// Otherwise the method polls every 50 ms. With the default 15000, the assertion fails once 300
    /// delays have been counted. Only the delays are counted, not the time done takes.
    /// </summary>
    public static async Task UntilAsync(Func<bool> done, int ms = 15_000)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < ms, "timed out");
            await Task.Delay(50);
        }
    }

    // ---- the screen's side of the checkout
    public void OpenDetail(OrderSummary order) => Monitor.OpenOrder(order);
    public void CloseDetail() { }
    public LocationInfo Location(string locationId) => Monitor.Orders.Locations.First(l => l.Id == locationId);
    /// <summary>
    /// Flashes can arrive from background continuations, so each addition locks the list.
    /// </summary>
    public void Flash(string text) { lock (Flashes) Flashes.Add(text); }
    public Task RefreshOrdersAsync() => Monitor.RefreshAsync();
    public ReceiptAudit Audit(ReceiptApproval approval = null!) => new() { Approval = approval };
    public Task<ReceiptApproval> RequestApprovalAsync(ApprovalKind kind, string detail) => Answers.RequestApprovalAsync(kind, detail);
    public bool? CanApprove => Answers.CanApprove;
    public CheckoutActor Actor => new(_me.Sub, _me.Name, _me.Role);
    public Task<long?> DebtLimitMinorAsync(string locationId, CancellationToken ct) => Answers.DebtLimitMinorAsync(locationId, ct);

    /// <summary>
    /// Returns the terminal's info only when the terminal reports Available. Otherwise it returns
    /// null, and it also returns null when the seat has no terminal.
    /// </summary>
    public async Task<TerminalInfo> ProbeTerminalAsync(string locationId, CancellationToken ct) =>
        _terminal is not null && await _terminal.StatusAsync(ct) is TerminalAvailability.Available a ? a.Info : null!;

    public bool CardBusy => _card?.Busy ?? false;

    public bool StartCardCharge(CardChargeRequest request)
    {
        if (_card is null) return false;
        // The charge runs in the background, and only its approval callback feeds back into the
        // checkout.
        _ = _card.StartAsync(request);
        return true;
    }

    public void OfferTipAfter(TipAfterTarget target) { }
    public void ClearTipAfter() { }
    public void ShowOnCustomerDisplay(IReadOnlyList<string> lines) { }

    /// <summary>
    /// Disposal goes from the checkout down to the journals. The directory delete ignores
    /// IOException, so a file still held open does not fail the test.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Checkout.Dispose();
        await Controller.DisposeAsync();
        await Monitor.DisposeAsync();
        _journals.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
