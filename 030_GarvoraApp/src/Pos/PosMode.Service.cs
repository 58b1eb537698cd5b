using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using Garvora.Auth.Storage;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Write;
using Garvora.Pos.Offline;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.Arrange;
using Garvora.Pos.Service.Keypad;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Service.School;
using Garvora.Pos.Service.StockReserve;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Service.WebLinks;

namespace Garvora.App.Pos;

/// <summary>
/// The till's service features and settings: the location's staff links (<see cref="PosWebLinksRepository"/>), the
/// stock reservations over the staff backend (<see cref="PosStockReserveClient"/> under
/// <see cref="PosStockReserveGuard"/>), the ad screens (<see cref="AdScreenClient"/>), labels (<see cref="PosLabelStore"/>),
/// training mode and keypad bindings kept under the till's folder, the screen setup (<see cref="PosDesignSession"/>,
/// <see cref="PosDesignWriter"/>) and the menu's order written to the location's settings, the bridge's print jobs
/// (<see cref="BridgeJobsClient"/>), the offline queue's drain, and the admin web pages the web commands open.
/// </summary>
internal sealed partial class PosMode
{
    private Func<string> _adminWeb = () => "";
    private BridgeJobsClient? _printJobsClient;
    private PosViewSettingsRepository _viewSettings = null!;
    private PosDesignWriter _design = null!;
    private Func<CancellationToken, Task<(string Key, string? Text)>> _settingsFile = _ => Task.FromResult(("", (string?)null));
    private string _deviceId = "";

    public PosWebLinksRepository WebLinks { get; private set; } = null!;
    public PosStockReserveGuard StockReserve { get; private set; } = null!;

    /// <summary>The location's ad screens: read from its profile, changed through the staff backend's <c>/signage/ops</c>.</summary>
    public AdScreenClient AdScreen { get; private set; } = null!;

    /// <summary>The menu's tile and category order written to the location's settings (then the settings frame).</summary>
    public (PosTileOrderWriter Tiles, PosCategoryOrderWriter Categories) Arrange { get; private set; }

    /// <summary>The location's settings file the till's layout and menu order are written to.</summary>
    public async Task<string> SettingsKeyAsync() => PosViewSettingsRepository.LocationPath(await OwnerIdAsync(), LocationId);

    /// <summary>This till's keypad bindings, kept under its folder.</summary>
    public PosKeypadStore Keypad { get; private set; } = null!;

    /// <summary>The account's label settings and products (<c>label</c> documents on the data bucket).</summary>
    public PosLabelStore Labels { get; private set; } = null!;

    /// <summary>Training mode of this till (the process-wide one the checkout and the write gate read), bound to the
    /// till's location.</summary>
    public PosTrainingMode Training => PosTrainingMode.Shared;

    /// <summary>The school's families, invoices and payments on the staff backend (<c>/admin/school/*</c>, names through
    /// <c>/pii/resolve</c>).</summary>
    public PosSchoolClient School { get; private set; } = null!;

    /// <summary>The location's language for the feature texts.</summary>
    public string Locale => TillLocation?.Language ?? "en";

    /// <summary>Joins the service features to the till; called by <see cref="ComposeAsync"/> after the ticket's parts.</summary>
    private void ComposeService(IS3Storing storage, ISessionProviding sessions, StaffApi staff, string dir, string deviceId,
        Func<string, CancellationToken, Task<bool>> sendFrame)
    {
        _deviceId = deviceId;
        _viewSettings = new PosViewSettingsRepository(storage, sessions);
        _design = new PosDesignWriter(storage, () => sessions.Brand.DataBucket, sendFrame);
        Arrange = (new PosTileOrderWriter(storage, () => sessions.Brand.DataBucket, sendFrame),
            new PosCategoryOrderWriter(storage, () => sessions.Brand.DataBucket, sendFrame));
        // The location's own settings file, else the owner's (the one the till's layout is read from).
        _settingsFile = async ct =>
        {
            var owner = await OwnerId(ct) ?? "";
            foreach (var key in new[] { PosViewSettingsRepository.LocationPath(owner, LocationId), PosViewSettingsRepository.OwnerPath(owner) })
                try { return (key, await storage.DownloadTextAsync(sessions.Brand.DataBucket, key, ct)); }
                catch (Exception ex) when (StorageErrors.IsNotFound(ex)) { }
            return (PosViewSettingsRepository.LocationPath(owner, LocationId), null);
        };
        _adminWeb = () => sessions.Brand.AdminWebBase;
        WebLinks = new PosWebLinksRepository(storage, sessions);
        StockReserve = new PosStockReserveGuard(new PosStockReserveClient(staff.PostAsync), async ct => await OwnerId(ct) ?? "",
            (what, ex) => Ports.Flash(what + ": " + ex.Message));
        FulfilReservationsOnPay();
        AdScreen = AdScreenClient.Of(storage, sessions, staff);
        School = new PosSchoolClient(staff.GetAsync, staff.PostAsync);
        Keypad = new PosKeypadStore(Path.Combine(dir, PosKeypad.FileName));
        Labels = new PosLabelStore(storage, () => sessions.Brand.DataBucket, ct => OwnerId(ct));
        Training.Bind(Path.Combine(dir, "training"), LocationId == "" ? null! : LocationId);
    }

    /// <summary>A sale paid (not a training one) fulfils the reservations handed over into its ticket
    /// (<see cref="PosStockReserveGuard.OnPaidAsync"/>), by the SKUs of the ticket's lines.</summary>
    private void FulfilReservationsOnPay()
    {
        var sold = new HashSet<string>();
        var paid = false;
        // The lines of the ticket last on screen: the one the sale pays (the ticket is emptied once it is handed over).
        Controller.Taking.Changed += t =>
        {
            if (t.Lines.Count == 0) return;
            lock (sold)
            {
                sold.Clear();
                sold.UnionWith(t.Lines.Select(l => PosStockReserve.LineSku(l.ItemId, l.VariantId)));
            }
        };
        Checkout.State.Changed += ui =>
        {
            var done = ui.Progress is PaymentProgress.Done && !ui.ResultTraining;
            if (done && !paid)
            {
                string[] skus;
                lock (sold)
                {
                    skus = [.. sold];
                    sold.Clear();
                }
                if (StockReserve.Links.Count > 0) _ = StockReserve.OnPaidAsync(LocationId, skus, _life.Token);
            }
            paid = done;
        };
    }

    /// <summary>Asked before the ticket becomes an order (the checkout's <c>ReadyToCreateOrder</c>): the ticket's lines
    /// checked against the stock reserved elsewhere (<see cref="PosStockReserveGuard.GuardAsync"/>), the reservations
    /// handed over when the operator says the buyer is their customer; false stops the sale.</summary>
    public Task<bool> ReserveGuardAsync(string locationId, CancellationToken ct)
    {
        var ticket = Controller.Taking.Value;
        var t = PosStockReserveTexts.ForLocale(Locale);
        return StockReserve.GuardAsync(locationId,
            [.. ticket.Lines.Select(l => new PosReserveGuardLine(l.ItemId, l.VariantId ?? "", l.Quantity, l.Name))],
            ticket.TargetOrder?.OrderId,
            new PosReserveGuardUi((title, text, yes, no) => AskAsync(title, text, yes, no), (title, text) => AskAsync(title, text, t.Close, null)),
            t, q => q.ToString("0.##"), d => d, ct);
    }

    /// <summary>The guard's question shown in place of the order, on the window's thread.</summary>
    private Task<bool> AskAsync(string title, string text, string yes, string? no) =>
        Dispatcher.InvokeAsync(() =>
        {
            var sheet = new PosReserveGuardSheet(this, title, text, yes, no);
            Show(sheet);
            return sheet.Answer;
        }).Task.Unwrap();

    /// <summary>The signed-in owner, whose folders and reservations the features address.</summary>
    public async Task<string> OwnerIdAsync() => await OwnerId(_life.Token) ?? "";

    /// <summary>True once the service features are joined (the facts of their commands read it).</summary>
    public bool ServiceReady => WebLinks is not null;

    /// <summary>Opens an admin web page of the location in the browser, as the app opens its links.</summary>
    public void OpenWeb(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>The admin web's base address of the signed-in brand.</summary>
    public string AdminWeb => _adminWeb();

    /// <summary>The jobs the paired bridge (or this PC's) holds (<c>GET /jobs</c>), read into <see cref="PrintJobs"/>.</summary>
    public BridgeJobsClient PrintJobsClient => _printJobsClient ??=
        new BridgeJobsClient(new BridgeLinkJobsTransport(BridgeAsync));

    public async Task RefreshPrintJobsAsync() => PrintJobs.Value = await PrintJobsClient.ListAsync(_life.Token);

    /// <summary>A design session on this register's workspace of the settings file, with the live settings it previews
    /// over; no session when the entry is refused or the file has no workspace.</summary>
    public async Task<(PosDesignSession? Session, PosDesignPreview? Open)> OpenDesignAsync(PosDesignEntryState entry)
    {
        var block = PosDesignSession.CheckEntry(entry);
        var (key, text) = await _settingsFile(_life.Token);
        var live = await _viewSettings.FetchAsync(LocationId, _life.Token);
        if (block != PosDesignEntryBlock.None || text is null || live is null || JsonNode.Parse(text) is not JsonObject file)
            return (null, new PosDesignPreview(key, DesignContext(), live!, block));
        var workspaces = PosDesignSave.WorkspacesRaw(file);
        if ((PosDesignSave.DeviceProfileId(file, _deviceId) ?? PosDesignSave.MirrorWorkspaceId(file)) is not { } workspace)
            return (null, new PosDesignPreview(key, DesignContext(), live, block));
        var open = new PosDesignPreview(key, DesignContext(), live, block);
        var start = new PosDesignStart(file, workspace, PosDesignSession.PartFor(workspaces?[workspace] as JsonObject, "desktop"), open.Context,
            LocationId);
        return (PosDesignSession.Open(start, entry), open);
    }

    /// <summary>Writes a design session's ops to the settings file, then applies the settings as saved.</summary>
    public async Task<PosDesignWrite> SaveDesignAsync(PosDesignPreview open, PosDesignSaveRequest request)
    {
        var saved = await _design.SaveAsync(open.Key, LocationId, request, open.Context,
            new PosDesignActor(Me.Sub, Me.Name, Me.Role), _life.Token);
        if (saved.Kind == PosDesignSaveKind.Saved && await _viewSettings.FetchAsync(LocationId, _life.Token) is { } now)
            Controller.ApplyLiveViewSettings(LocationId, now);
        return saved;
    }

    private PosDesignContext DesignContext() => new()
    {
        Platform = "maui", DeviceId = _deviceId, DeviceKind = "maui", FormFactor = "desktop", DeviceName = Environment.MachineName,
        Now = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss"), NewId = Guid.NewGuid().ToString("N")[..12],
        NewButtonId = Guid.NewGuid().ToString("N")[..12],
    };

    /// <summary>Sends the orders the offline queue holds as order signals (create, then the payment as an update).</summary>
    public Task<DrainResult> DrainOfflineAsync() => OfflineOrderSync.DrainAsync(Offline,
        (folder, id, payload) => Monitor.Actions.CreateOrderAsync(folder, id, payload),
        (folder, id, payload) => Monitor.Actions.UpdateOrderFieldsAsync(folder, id, payload));
}

/// <summary>An open screen setup: the settings file's key, the design context, the live settings it previews over and
/// the entry's refusal.</summary>
internal sealed record PosDesignPreview(string Key, PosDesignContext Context, PosViewSettings Live, PosDesignEntryBlock Refusal);
