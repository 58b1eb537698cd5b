using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;
using Garvora.Orders.State;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Print.Bridge;
using Garvora.Sync;
using Garvora.Tests.Orders;
using Garvora.App.Pos;
using Garvora.Tests.PosHost;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Tests.PosTill;

/// <summary>
/// The till composed as 030's <c>PosMode</c> composes it, over the signed-in owner of <see cref="OrdersRig"/>: its own
/// journal (a <see cref="SyncRuntime"/> routing <c>rpc:</c> to <see cref="RpcHttpTransport"/> on the backend
/// stand-in, order signals to moto's S3), the orders monitor writing through that journal's signal sink, the shift
/// and receipt journals, the controller, checkout and the card flow on the bridge the till paired with (the LAN
/// bridge stand-in), a card approval settling its charge record, and the resumes when the backend is back. The
/// backend's reachability is the till's own <see cref="PosBackendSignals"/> over its cloud socket (pointed at the
/// backend stand-in), which the network monitor and journal read; the stand-in stopped is the backend down.
/// </summary>
internal sealed class TillRig : ICheckoutPorts, IAsyncDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-till-" + Guid.NewGuid().ToString("N"));
    private HttpClient _http = null!;
    private readonly CancellationTokenSource _life = new();
    private StaffIdentity _me = null!;
    private BridgeTerminalClient? _terminal;
    private CardChargeFlow? _card;
    private NetworkTrigger? _back;
    private readonly PosDetailOpener _detail;
    private TillJournals _journals = null!;
    private TillAnswers _answers = null!;

    private OrdersRig _rig = null!;
    private GarvoraWebSocketClient _ws = null!;
    private PosBackendSignals _signals = null!;

    public PosNetworkMonitor Network { get; private set; } = null!;
    public SyncRuntime TillSync => _journals.TillSync;
    public OrdersMonitorController Monitor { get; private set; } = null!;
    public PosOrderController Controller { get; private set; } = null!;
    public TakingHost Taking { get; private set; } = null!;
    public CheckoutHost Checkout { get; private set; } = null!;
    public ShiftLedger Ledger => _journals.Ledger;
    public List<string> Flashes { get; } = [];
    /// <summary>The shell's approvals and the location's limits, as the pay page asks them.</summary>
    public TillAnswers Answers => _answers;

    /// <summary>The card flow on the paired terminal, whose state the pay page shows and answers; null unpaired.</summary>
    public CardChargeFlow? Card => _card;

    private TillRig() => _detail = new PosDetailOpener(() => Monitor);

    public static async Task<TillRig> OpenAsync(OrdersRig rig, string station, LanTerminalPair? pair = null)
    {
        var till = new TillRig();
        await till.ComposeAsync(rig, station, pair);
        return till;
    }

    private async Task ComposeAsync(OrdersRig rig, string station, LanTerminalPair? pair)
    {
        var storage = rig.Owner.Storage;
        var sessions = rig.Owner.Sessions;
        var brand = rig.Brand;
        var owner = (await sessions.CurrentOwnerIdAsync())!;
        await storage.UploadTextAsync(brand.DataBucket, $"users/{owner}/userprofile.json", PosSeat.Profile);
        _me = new StaffIdentity((await sessions.CurrentUserSubAsync())!, "Nina", "owner");
        Directory.CreateDirectory(_dir);
        _http = rig.Auth.Http();
        _rig = rig;
        // The cloud socket and the till's network state over it, as PosMode composes them.
        _ws = new GarvoraWebSocketClient(sessions, () => new UriBuilder(rig.Auth.BackendUrl) { Scheme = "ws", Path = "/ws/orders" }.Uri.ToString());
        _signals = new PosBackendSignals(_ws);
        _ws.Connect();
        await PosSeat.UntilAsync(() => _signals.IsAvailable);
        Network = new PosNetworkMonitor(_signals);

        _journals = await TillJournals.StartAsync(rig, _dir, station, _http, _signals);
        _answers = new TillAnswers(rig);

        var orders = new OrdersRepository(storage, sessions,
            async ct => await storage.DownloadTextAsync(brand.DataBucket, $"users/{owner}/orders.user.json", ct) ?? "{}",
            _ => Task.FromResult<(string, long)?>(null));
        Monitor = new OrdersMonitorController(orders, new LocationsRepository(storage, sessions),
            new MenuNamesRepository(storage, sessions), new OrderActionsRepository(storage, () => brand.OrdersBucket, TillSync.Signals),
            new OrdersText(), new OrdersMonitorOptions(PollWhenNoLiveFeed: false), null);
        await Monitor.StartAsync();

        Monitor.Actions.Sink = new PosLedgerSink(TillSync.Signals, Ledger);
        var seq = new FileOfflineSeqCounter(Path.Combine(_dir, "offline-seq.txt"));
        Controller = new PosOrderController(new PosControllerServices
        {
            Orders = new OrdersMonitorPosHost(Monitor),
            Post = MoneyApi.Of(rig.Staff),
            OwnerId = async ct => (await sessions.CurrentOwnerIdAsync(ct))!,
            Staff = () => _me,
            Menu = new MenuRepositorySource(new MenuRepository(storage, sessions)),
            Products = new ProductsRepositorySource(new ProductsRepository(storage, sessions)),
            Fiscal = new PosFiscalChannel(Cloud: rig.Relay),
            OfflineRefs = new OfflineRefIssuer("P" + station[..Math.Min(4, station.Length)], seq),
            IsOnline = Network.IsOnline,
            ShiftJournal = () => _journals.Shifts,
            ReceiptsJournal = () => _journals.Receipts,
            RefundSagas = new RefundSagaStore(Path.Combine(_dir, "refund-sagas")),
            SaleSagas = new SaleSagaStore(Path.Combine(_dir, "sale-sagas")),
            ShiftLedger = Ledger,
            StationId = station,
            HomeLocationId = () => OrdersRig.LocationId,
            Guests = PosGuestDirectory.For(sessions, MoneyApi.Of(rig.Staff), _dir),
            // The location's receipts mirror as PosMode opens it; none yet is null.
            ReceiptsDb = async (loc, ct) =>
            {
                try
                {
                    var bytes = await sessions.Storage().GetBytesAsync(SqliteReceiptsDb.DbBucket, SqliteReceiptsDb.KeyOf(owner, loc), ct);
                    return SqliteReceiptsDb.FromBytes(bytes, Path.Combine(_dir, "receipts"), loc)!;
                }
                catch (Exception ex) when (Garvora.Auth.Storage.StorageErrors.IsNotFound(ex)) { return null!; }
            },
        });
        Checkout = new CheckoutHost(Controller, this, new CheckoutOptions
        {
            OnError = (ex, what) => Flash(what + ": " + ex.Message),
            Life = _life.Token,
        });
        if (pair is not null)
        {
            _terminal = new LanTerminalClient(() => pair);
            _card = new CardChargeFlow(_terminal, new FileJournalStorage(Path.Combine(_dir, "card-journal")),
                (req, opId, payment, tip) => _ = CardApprovedAsync(req, opId, payment, tip));
            _ = _card.CheckPendingAsync(OrdersRig.LocationId);
        }
        Checkout.Start();
        Taking = new TakingHost(Controller, () => Checkout.IsPaying, () => Monitor.Orders.Orders, Monitor.OrderFolder,
            Checkout.HandOverAfterPay);
        Network.Start();
        _back = new NetworkTrigger(_signals);
        _back.Start(() => _ = ResumeAsync());
    }

    /// <summary>The backend stand-in stopped, and the till's socket seen to lose it.</summary>
    public async Task BackendDownAsync()
    {
        await _rig.Auth.StopBackendAsync();
        await PosSeat.UntilAsync(() => !_signals.IsAvailable);
    }

    /// <summary>The backend stand-in back at its address; the till's socket reconnects on its own.</summary>
    public Task BackendUpAsync() => _rig.Auth.StartBackendAsync();

    private async Task CardApprovedAsync(CardChargeRequest req, string opId, CardTerminalPayment payment, ReaderTip tip)
    {
        if (await Checkout.CardApprovedAsync(req, opId, payment, tip)) _card!.Settled(req.LocationId, opId);
    }

    private async Task ResumeAsync()
    {
        await Controller.ResumeSalesAsync(_life.Token);
        await Controller.ResumeAcceptedRefundsAsync(OrdersRig.LocationId, _life.Token);
    }

    /// <summary>Pairs with the bridge by its PIN as the till pairs (027's bridge client), and the terminal pair it
    /// gives: its token is a protocol-v1 token, which grants every scope.</summary>
    public static async Task<LanTerminalPair> PairAsync(LanBridge.Stub.LanBridgeStub bridge, string pin)
    {
        var outcome = await new BridgePrintClient().PairAsync(bridge.Host, bridge.Port, pin, bridge.Fingerprint, "till-1", "Till 1");
        var link = Assert.IsType<LanPairOutcome<BridgeLink>.Success>(outcome).Pair;
        return new LanTerminalPair(link.Host, link.Port, link.Token, link.Fingerprint, new HashSet<string> { LanTerminalPair.TerminalScope });
    }

    /// <summary>Rings up a counter sale and opens it for payment; returns once the pay form and the detail hold it.</summary>
    public async Task<PayingState> RingUpAsync(string dish, double price)
    {
        Assert.True(Taking.NewTicket());
        Controller.AddLine(PosSeat.Dish(dish, dish, price), new Dictionary<string, string>(), [], 1);
        await Checkout.CheckoutAsync();
        var paying = Checkout.State.Value.Paying ?? throw new Xunit.Sdk.XunitException("no pay form: " + string.Join("; ", Flashes));
        // The cashier sees the order's detail before taking the money.
        await PosSeat.UntilAsync(() => string.Equals(Monitor.Detail.Order?.OrderId, paying.Order.OrderId, StringComparison.OrdinalIgnoreCase));
        return paying;
    }

    public async Task<PaymentProgress.Done> PaidAsync()
    {
        await PosSeat.UntilAsync(() => Checkout.State.Value.Progress is PaymentProgress.Done or PaymentProgress.Failed);
        return Assert.IsType<PaymentProgress.Done>(Checkout.State.Value.Progress);
    }

    // ---- the screen's side of the checkout, as PosCheckoutPorts answers it (its approvals and limits: TillAnswers)
    public void OpenDetail(OrderSummary order) => _detail.Open(order);
    public void CloseDetail() => _detail.Close();

    public LocationInfo Location(string locationId) => Monitor.Orders.Locations.First(l => l.Id == locationId);
    public void Flash(string text) { lock (Flashes) Flashes.Add(text); }
    public Task RefreshOrdersAsync() => Monitor.RefreshAsync();
    public ReceiptAudit Audit(ReceiptApproval approval = null!) => new() { Approval = approval };
    public Task<ReceiptApproval> RequestApprovalAsync(ApprovalKind kind, string detail) => _answers.RequestApprovalAsync(kind, detail);
    public bool? CanApprove => _answers.CanApprove;
    public CheckoutActor Actor => new(_me.Sub, _me.Name, _me.Role);
    public Task<long?> DebtLimitMinorAsync(string locationId, CancellationToken ct) => _answers.DebtLimitMinorAsync(locationId, ct);

    public async Task<TerminalInfo> ProbeTerminalAsync(string locationId, CancellationToken ct) =>
        _terminal is not null && await _terminal.StatusAsync(ct) is TerminalAvailability.Available a ? a.Info : null!;

    public bool CardBusy => _card?.Busy ?? false;

    public bool StartCardCharge(CardChargeRequest request)
    {
        if (_card is null) return false;
        _ = _card.StartAsync(request);
        return true;
    }

    public void OfferTipAfter(TipAfterTarget target) { }
    public void ClearTipAfter() { }
    public void ShowOnCustomerDisplay(IReadOnlyList<string> lines) { }

    public async ValueTask DisposeAsync()
    {
        await _life.CancelAsync();
        _back?.Dispose();
        Network.Stop();
        _signals.Dispose();
        await _ws.DisposeAsync();
        Checkout.Dispose();
        await Controller.DisposeAsync();
        await Monitor.DisposeAsync();
        _journals.Dispose();
        _http.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
