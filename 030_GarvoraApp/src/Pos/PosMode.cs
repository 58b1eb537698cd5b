using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth;
using Garvora.Auth.Storage;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.SupportDiag;
using Garvora.Core.Update;
using Garvora.Core.Platform;
using Garvora.Device;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;
using Garvora.Orders.State;
using Garvora.Orders.Taking;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.App.Pos;

/// <summary>
/// The till: decides how it starts (<see cref="PosStationMode.Decide"/>), then builds its real classes over the
/// signed-in session — the cloud socket (orders feed, the hardware relay to the bridge, the KDS live draft, settings
/// pushes), the staff backend (<see cref="MoneyApi"/> over <see cref="StaffApi"/>), the orders monitor and its
/// <see cref="OrdersMonitorPosHost"/>, the menu and products over S3, the till's own 003 journal (shift and receipt
/// commands to the staff backend, order writes as signals) and the sagas, the shift ledger under the app's data
/// folder, the paired or local bridge (card terminal, printers, customer display), the LAN runtime of the <c>pos</c>
/// surface (ticket sync),
/// <see cref="PosOrderController"/>, <see cref="TakingHost"/> and <see cref="CheckoutHost"/> — and shows its pages.
/// What runs in the background while the till is open (<see cref="PosSettingsLive"/>, <see cref="PosNetworkMonitor"/>,
/// the LAN runtime, the socket) stops when Back leaves the mode.
/// </summary>
internal sealed partial class PosMode : ContentControl, IDisposable
{
    private readonly List<Action> _stop = [];
    private readonly ContentControl _page = new();
    private readonly CancellationTokenSource _life = new();

    public OrdersMonitorController Monitor { get; private set; } = null!;
    public PosOrderController Controller { get; private set; } = null!;
    public TakingHost Taking { get; private set; } = null!;
    public CheckoutHost Checkout { get; private set; } = null!;
    public HallPanelController Hall { get; private set; } = null!;
    public WaitlistController Waitlist { get; private set; } = null!;
    public PosNetworkMonitor Network { get; private set; } = null!;
    public OfflineOrderQueue Offline { get; private set; } = null!;
    public ShiftLedger Ledger { get; private set; } = null!;
    public StaffIdentity Me { get; private set; } = null!;
    public PosCheckoutPorts Ports { get; private set; } = null!;
    public TakingLocationSettings Settings { get; private set; } = null!;
    public StateCell<CashShiftRecord?> OpenShift { get; } = new(null);
    public DiagController Diag { get; private set; } = null!;
    public PosRegisterController Register { get; private set; } = null!;
    public BundleRenewer? Renewer { get; private set; }
    public string LocationId { get; set; } = "";

    private PosMode() { }

    /// <summary>The start decision and, for a cloud start, the till's classes with its offline-mode panel; a station
    /// start opens on the operator pick, a sign-in start says so.</summary>
    public static async Task<PosMode> OpenAsync(AuthServices auth, AppDataLayout layout, SyncRuntime sync, HttpClient http,
        UpdateController update)
    {
        var mode = new PosMode();
        var (station, start) = await StartOf(auth, sync.InstallationId);
        if (start == PosStart.Station)
        {
            await mode.OpenStationAsync(auth, layout, sync.InstallationId, station!, http);
            return mode;
        }
        if (start != PosStart.Cloud)
        {
            mode.Content = PosViews.Text("Sign in with the venue's account to open the till.");
            return mode;
        }
        try
        {
            await mode.ComposeAsync(auth, layout, sync, http, update, station);
            // The station signs the @2 intents of the till's own journal (TillSync), where its shift and receipt commands go.
            mode.Station = station;
            mode.AddOfflinePanel(auth, mode.TillSync, http);
        }
        catch
        {
            // A till that fails to open stops what it started (its journal, LAN, ledger, socket) over the pos folder.
            mode.Dispose();
            throw;
        }
        return mode;
    }

    private async Task ComposeAsync(AuthServices auth, AppDataLayout layout, SyncRuntime sync, HttpClient http,
        UpdateController update, PosStation? station)
    {
        var sessions = auth.Sessions;
        var storage = auth.Storage;
        var brand = sessions.Brand;
        var dir = Path.Combine(layout.Root, "pos");
        Directory.CreateDirectory(dir);
        Me = new StaffIdentity(await sessions.CurrentUserSubAsync() ?? "", await sessions.CurrentNameAsync() ?? "",
            await sessions.CurrentRoleAsync() ?? "owner");

        // The cloud socket: the orders feed, the hardware relay's send (its results come back as frames), the KDS
        // live draft and the settings pushes.
        var ws = new GarvoraWebSocketClient(sessions, () => sessions.WsUrl);
        var relay = new WsHardwareRelay(ws.SendTextAsync);
        ws.RawMessageReceived += relay.OnFrame;
        _stop.Add(() => _ = ws.DisposeAsync());
        var online = new PosBackendSignals(ws);
        _stop.Add(online.Dispose);
        Network = new PosNetworkMonitor(online);

        // The till's journal: shift and receipt commands go to the staff backend (rpc:<endpoint>:<action>, as 003
        // routes them), order writes as signals; it drains whenever the backend is reachable again.
        (TillSync, var rpc) = PosTillJournal.Compose(dir, storage, sessions, sync.InstallationId, online, http);
        _stop.Add(TillSync.Dispose);
        await TillSync.StartAsync();

        var staff = new StaffApi(auth.Http, _ => Task.FromResult(brand.ApiBase),
            async ct => await sessions.CurrentIdTokenAsync(ct) ?? "");
        var post = MoneyApi.Of(staff);

        Monitor = new OrdersMonitorController(OrdersRepository.ForSession(auth), new LocationsRepository(storage, sessions),
            new MenuNamesRepository(storage, sessions), new OrderActionsRepository(storage, () => brand.OrdersBucket, TillSync.Signals),
            new OrdersText(), new OrdersMonitorOptions(), new WebSocketLiveFeed(ws));
        Monitor.SetMySub(Me.Sub);
        Employees = new StaffRepository(storage, sessions).EmployeesAsync;
        await Monitor.StartAsync();
        _stop.Add(() => _ = Monitor.DisposeAsync());
        LocationId = await VenueAsync(auth.StaffScope, Monitor.Orders.Locations);

        // The LAN of the pos surface: peers on this venue's network, the ticket sync between tills.
        var lan = LanRuntime.For("pos", TillSync, layout, sessions,
            OfflineGrantClient.ForSession(sessions, new SecretOfflineGrantStore(auth.Secrets), () => sync.InstallationId, http),
            LanRuntime.RegistryFor(sessions));
        _stop.Add(lan.Dispose);
        if (LocationId != "") await lan.BindAsync(LocationId);

        var takeResponse = (string op) => rpc.TakeResponse(op) ?? "";
        var shiftJournal = new ShiftJournalCommands(new ShiftJournal(() => TillSync.Engine, takeResponse));
        var receiptsJournal = new ReceiptsJournal(() => TillSync.Engine, takeResponse);
        Ledger = ShiftLedger.CreateDefault(dir);
        _stop.Add(Ledger.Dispose);
        Monitor.Actions.Sink = new PosLedgerSink(TillSync.Signals, Ledger);
        var viewSettings = new PosViewSettingsRepository(storage, sessions);
        var viewSource = new ViewSettingsRepositorySource(viewSettings);
        var prefix = "P" + sync.InstallationId[..Math.Min(4, sync.InstallationId.Length)];
        var seq = new FileOfflineSeqCounter(Path.Combine(dir, "offline-seq.txt"));
        var pending = new FilePendingOrderStore(Path.Combine(dir, "pending"));
        Offline = new OfflineOrderQueue(pending, prefix, seq);

        // The location's till settings (void policy, return reasons, pay options) from its profile on S3.
        Settings = new TakingLocationSettings(async ct => await sessions.CurrentOwnerIdAsync(ct),
            async (key, ct) => await storage.DownloadTextAsync(brand.DataBucket, key, ct));
        if (LocationId != "") await Settings.WarmAsync(LocationId);

        Controller = new PosOrderController(new PosControllerServices
        {
            Orders = new OrdersMonitorPosHost(Monitor),
            Post = post,
            OwnerId = async ct => await sessions.CurrentOwnerIdAsync(ct) ?? "",
            Staff = () => Me,
            Menu = new MenuRepositorySource(new MenuRepository(storage, sessions)),
            Products = new ProductsRepositorySource(new ProductsRepository(storage, sessions)),
            ViewSettings = viewSource,
            Fiscal = new PosFiscalChannel(Cloud: relay),
            KdsDraft = new PosKdsDraftChannel
            {
                Send = (draft, ct) => ws.SendTextAsync(PosKdsLiveDraft.Frame(draft), ct),
                Online = () => ws.State == WsState.Connected,
                LoadConfig = async ct => await storage.DownloadTextAsync(brand.DataBucket,
                    PosViewSettingsRepository.KdsPath(await sessions.CurrentOwnerIdAsync(ct) ?? ""), ct) is { } text
                    ? PosKdsLiveDraft.ParseConfig(text) : null,
            },
            TicketSync = new PosTicketSync(lan),
            OfflineRefs = new OfflineRefIssuer(prefix, seq),
            IsOnline = Network.IsOnline,
            ShiftJournal = () => shiftJournal,
            ReceiptsJournal = () => receiptsJournal,
            RefundSagas = new RefundSagaStore(Path.Combine(dir, "refund-sagas")),
            SaleSagas = this.SaleSagas = new SaleSagaStore(Path.Combine(dir, "sale-sagas")),
            ShiftLedger = Ledger,
            FiscalFirst = new FiscalFirstStore(Path.Combine(dir, "fiscal-first")),
            PaymentAdjustDebts = Garvora.Pos.Money.PaymentAdjust.PaymentAdjustDebtStore.CreateDefault(dir),
            StationId = sync.InstallationId,
            StationName = Environment.MachineName,
            HomeLocationId = () => LocationId,
            Drafts = new TicketDraftStore(Path.Combine(dir, "drafts"), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            VoidPolicyOf = Settings.PolicyOf,
            ReturnReasonsOf = Settings.ReasonsOf,
            DataText = async (key, ct) => await storage.DownloadTextAsync(brand.DataBucket, key, ct) ?? "",
            Guests = PosGuestDirectory.For(sessions, post, dir),
            // The location's receipts mirror (receipts.db on storage), cached under the till's folder; none yet is null.
            ReceiptsDb = async (loc, ct) =>
            {
                try
                {
                    var bytes = await sessions.Storage().GetBytesAsync(SqliteReceiptsDb.DbBucket,
                        SqliteReceiptsDb.KeyOf(await sessions.CurrentOwnerIdAsync(ct) ?? "", loc), ct);
                    return SqliteReceiptsDb.FromBytes(bytes, Path.Combine(dir, "receipts"), loc)!;
                }
                catch (Exception ex) when (StorageErrors.IsNotFound(ex)) { return null!; }
            },
        });
        _stop.Add(() => _ = Controller.DisposeAsync());

        // The bridge (paired, or this PC's), its card terminal and charge journal, the printers, and the pay page over
        // the shell's ports.
        ComposeBridge(layout.Root, sync.InstallationId, relay, () => ws.State == WsState.Connected);
        Ports = new PosCheckoutPorts(this, new StaffPinClient(post));
        Checkout = new CheckoutHost(Controller, Ports, new CheckoutOptions
        {
            ViewSettings = viewSource,
            CashRoundingOf = loc => Settings.PayOptionsOf(loc).Rounding,
            ReadyToCreateOrder = ReserveGuardAsync,
            FiscalFirstOf = (loc, _) => Task.FromResult(Settings.FiscalFirstActive(loc,
                Monitor.Orders.Locations.FirstOrDefault(l => l.Id == loc)?.Country ?? "")),
            OnError = (ex, what) => Ports.Flash(what + ": " + ex.Message),
            Life = _life.Token,
        });
        Ports.Card = CardFlow(Path.Combine(dir, "card-journal"));
        Checkout.Start();
        _stop.Add(Checkout.Dispose);
        Taking = new TakingHost(Controller, () => Checkout.IsPaying, () => Monitor.Orders.Orders, Monitor.OrderFolder,
            Checkout.HandOverAfterPay);

        Hall = HallPanelController.For(Monitor, new HallPanelData(new TablesRepository(storage, sessions),
            new FloorPlanRepository(storage, sessions), new ReservationsRepository(storage, sessions),
            new TableStatusRepository(storage, sessions)));
        // The ticket's table fee and name come from the tables the hall has read.
        Hall.State.Changed += hall => Controller.SetTableCodes(hall.TableCodes);
        var reservations = new ReservationsRepository(storage, sessions);
        Waitlist = WaitlistController.ForHall(new WaitlistRepository(storage, sessions), Hall,
            reservations.FetchReservationsAsync, Network.IsOnline);

        // What runs beside the pages while the till is open.
        Network.Start();
        _stop.Add(Network.Stop);
        if (station is not null)
        {
            // A provisioned station's bundle is renewed while the till is online (its offline lease counts off it).
            var provisioner = new PosStationProvisioner(new PosStationCloudClient(http,
                () => ValueTask.FromResult<string?>(brand.ApiBase), () => brand.Domain,
                () => sessions.CurrentIdTokenAsync()), station);
            Renewer = new BundleRenewer(() => station.Readiness() is { Provisioned: true } r
                    ? new BundleFacts(true, r.DeviceRevoked, r.KeyLost, r.BundleVersion, r.BundleExp, r.BundleSyncUntil, r.AutonomyDays)
                    : null,
                async ct =>
                {
                    var result = await provisioner.RefreshBundleAsync(ct);
                    return (result.Installed ? RenewOutcome.Installed : RenewOutcome.Failed, result.Code);
                },
                Network.IsOnline, async () => await sessions.IsSignedInAsync());
            Renewer.Start();
            _stop.Add(() => _ = Renewer.DisposeAsync());
        }
        var settings = new PosSettingsLive(new PosSettingsLiveOptions
        {
            LocationId = () => LocationId,
            Read = viewSettings.ReadLiveAsync,
            Compose = viewSettings.ComposeLiveAsync,
            Apply = (loc, view) =>
            {
                Controller.ApplyLiveViewSettings(loc, view);
                return Task.CompletedTask;
            },
            PaymentOpen = () => Checkout.IsPaying,
        });
        ws.MessageReceived += m => settings.OnMessage(m.Type, m.Data);
        settings.Start();
        _stop.Add(settings.Dispose);
        ws.Connect();

        // Support diagnostics: the support's consent requests and a self-sent report, the till's part built here.
        Diag = new DiagController(new DiagControllerHost
        {
            Api = new DiagHttpApi(async ct => new DiagAuth(brand.ApiBase, await sessions.CurrentIdTokenAsync(ct)), http),
            Kind = DiagContract.NativePosKind,
            ApiBase = _ => Task.FromResult(brand.ApiBase),
            Busy = () => Checkout.IsPaying,
            BuildPart = id => DiagBundles.Fit(DiagBundles.Build(DiagContract.NativePosKind, id,
                new DiagAppInfo("pos", typeof(PosMode).Assembly.GetName().Version?.ToString(), Platform: "windows", Device: Environment.MachineName),
                new DiagContextInfo(brand.Domain, LocationId, InstallId: sync.InstallationId),
                new System.Text.Json.Nodes.JsonObject
                {
                    ["online"] = Network.IsOnline(), ["offlineOrders"] = Offline.Count.Value,
                    ["shiftOpen"] = OpenShift.Value is not null, ["sync"] = sync.Status.LastError,
                }, DiagJournal.Snapshot())),
        });
        Diag.SetForeground(true);
        _stop.Add(Diag.Dispose);

        // This till in the location's register list (its lock, its update report), refreshed while it is open.
        Register = new PosRegisterController(new PosRegistersRepository(storage, sessions),
            new FilePosRegisterCache(Path.Combine(dir, "registers")), sync.InstallationId);
        if (LocationId != "")
        {
            Register.Bind(LocationId);
            _ = RegisterLoopAsync(sync.InstallationId, update, _life.Token);
        }
        _stop.Add(_life.Cancel);
        // Orders the older offline queue still holds go into the journal, which sends them when the backend answers.
        if (TillSync.Journal is { } journal) await LegacyQueueImport.RunAsync(pending, journal);
        await Offline.RefreshAsync();
        if (LocationId != "") _ = Ports.Card.CheckPendingAsync(LocationId);
        // The unfinished sales and accepted refunds, taken up now and each time the backend is reachable again.
        var back = new NetworkTrigger(online);
        back.Start(() => _ = ResumeAsync());
        _stop.Add(back.Dispose);

        if (LocationId != "") OpenShift.Value = (await Checkout.LoadOpenShiftsAsync(LocationId)).FirstOrDefault();
        Taking.NewTicket();
        if (LocationId != "") _ = Hall.OpenAsync(LocationId);
        ComposeTicket(storage, () => brand.DataBucket, ws.SendTextAsync, async ct => await sessions.CurrentOwnerIdAsync(ct));
        ComposeKitchen(storage, sessions, staff, ws.SendTextAsync);
        ComposeService(storage, sessions, staff, dir, sync.InstallationId, ws.SendTextAsync);
        Content = Pages();
        ComposeHardware(storage, sessions, staff, http, dir);
        FollowBridge();
        ComposeShift(auth, staff);
        ComposeKitchenPrint(relay, sync.InstallationId);
        ComposeWeigh();
    }

    private async Task RegisterLoopAsync(string deviceId, UpdateController update, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var state = update.State;
            var stage = state.Stage.ToString();
            var report = new UpdateReport(update.ChannelTag, true, update.CurrentVersion,
                char.ToLowerInvariant(stage[0]) + stage[1..], Available: state.Version);
            try
            {
                await Register.RefreshAsync(LocationId, new PosRegisterSelf(deviceId, Environment.MachineName, deviceId, Me.Name,
                    Update: PosUpdateReport.Block(report, DateTimeOffset.UtcNow)), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Ports.Flash(ex.Message); }
            try { await Task.Delay(PosRegisterControl.PollEvery, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>The till's pages: one button a page above the page shown.</summary>
    private FrameworkElement Pages()
    {
        var pages = new (string Title, Func<FrameworkElement> Open)[]
        {
            ("Order", () => new PosTakingPage(this)),
            ("Pay", () => new PosPayPage(this)),
            ("Orders", () => new PosOrdersPage(this)),
            ("Hall", () => new PosHallPage(this)),
            ("Shift", () => new PosShiftPage(this)),
            ("Support", () => new PosSupportPage(this)),
        };
        var bar = new WrapPanel { Margin = new Thickness(8) };
        foreach (var (title, open) in pages)
            bar.Children.Add(PosViews.Button(title, () => Show(open())));
        DockPanel.SetDock(bar, Dock.Top);
        Show(pages[0].Open());
        return new DockPanel { Children = { bar, _page } };
    }

    /// <summary>Shows a page in place of the one shown; a page that listens to cells stops listening.</summary>
    public void Show(FrameworkElement page)
    {
        (_page.Content as IDisposable)?.Dispose();
        _page.Content = page;
    }

    /// <summary>Said when a ticket can't be started or opened because a payment is in flight (<see cref="TakingHost"/>
    /// answers false).</summary>
    public void FlashPaymentFirst() => Ports.Flash("Finish the payment first.");

    public void Dispose()
    {
        (_page.Content as IDisposable)?.Dispose();
        for (var i = _stop.Count - 1; i >= 0; i--) _stop[i]();
        _stop.Clear();
    }
}
