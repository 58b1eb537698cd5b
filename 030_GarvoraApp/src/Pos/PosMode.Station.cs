using System.IO;
using System.Net.Http;
using System.Windows.Controls;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Pos.Autonomy;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.App.Pos;

/// <summary>
/// The till's offline mode: this PC's POS station (its device key in the Windows key store, its state in the app's
/// secrets), the start it decides (<see cref="PosStationMode.Decide"/>), the journals' signer, the offline-mode panel
/// on the till, and the till a dormant account opens from the start (<see cref="OpenStationAsync"/>).
/// </summary>
internal sealed partial class PosMode
{
    /// <summary>This PC's station; the panel creates it for registration when none is provisioned yet.</summary>
    public PosStation? Station { get; private set; }

    private static PosStation NewStation(AuthServices auth, string installationId) =>
        new(new SecretPosStationStore(auth.Secrets), new PosKeyring(new CngStationKeys(), installationId));

    /// <summary>This PC's station when one is provisioned, and how the till starts.</summary>
    private static async Task<(PosStation? Station, PosStart Start)> StartOf(AuthServices auth, string installationId)
    {
        var sessions = auth.Sessions;
        var station = PosStationMode.HasProvisionedStation(auth.Secrets) ? NewStation(auth, installationId) : null;
        return (station, PosStationMode.Decide(await sessions.IsSignedInAsync(), await PosStationMode.DormantAccountAsync(sessions),
            PosStationMode.Probe(station), DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }

    /// <summary>With a provisioned station, the journal hands its @2 intents to it, which signs them for the unlocked
    /// operator.</summary>
    private void UseStation(SyncRuntime sync, PosStation? station)
    {
        Station = station;
        if (station?.Binding is null || sync.Journal is not { } journal) return;
        journal.Signer = new PosStationCommandSigner(() => Station);
        _stop.Add(() => journal.Signer = null);
    }

    /// <summary>The start's entry before sign-in: for a dormant account whose station is usable, the till opens on the
    /// operator pick and PIN pad, over the till's own journal; null when the start is not a station start.</summary>
    public static async Task<PosMode?> OpenStationAsync(AuthServices auth, AppDataLayout layout)
    {
        var installationId = SyncRuntime.LoadInstallationId(layout);
        var (station, start) = await StartOf(auth, installationId);
        if (start != PosStart.Station) return null;
        var mode = new PosMode();
        await mode.OpenStationAsync(auth, layout, installationId, station!, null);
        return mode;
    }

    /// <summary>The station start: the till's own journal (<see cref="PosTillJournal"/>) over a session view that lets the
    /// dormant session journal, the panel's operator pick and PIN pad, then the station's till for the operator.</summary>
    private async Task OpenStationAsync(AuthServices auth, AppDataLayout layout, string installationId, PosStation station,
        HttpClient? http)
    {
        try
        {
            var dir = Path.Combine(layout.Root, "pos");
            Directory.CreateDirectory(dir);
            var (sync, rpc) = PosTillJournal.Compose(dir, auth.Storage, new PosSessionView(auth.Sessions, () => true), installationId, null, http);
            TillSync = sync;
            _stop.Add(sync.Dispose);
            await sync.StartAsync();
            UseStation(sync, station);
            var prefix = "P" + sync.InstallationId[..Math.Min(4, sync.InstallationId.Length)];
            Offline = new OfflineOrderQueue(new FilePendingOrderStore(Path.Combine(dir, "pending")), prefix,
                new FileOfflineSeqCounter(Path.Combine(dir, "offline-seq.txt")));
            await Offline.RefreshAsync();
            var shifts = new ShiftJournal(() => sync.Engine, op => rpc.TakeResponse(op) ?? "");
            void Pick() => Content = new PosStationPanel(station, null, () => Outlook(station, false),
                _ => Content = new PosStationTill(station, sync, shifts, Offline, Pick));
            Pick();
        }
        catch
        {
            // A station till that fails to open stops what it started (its journal, the station's signer) over the pos folder.
            Dispose();
            throw;
        }
    }

    /// <summary>The till's "Offline mode" page beside its others: the panel over the signed-in session.</summary>
    private void AddOfflinePanel(AuthServices auth, SyncRuntime sync, HttpClient http)
    {
        var brand = auth.Sessions.Brand;
        UseStation(sync, Station ?? NewStation(auth, sync.InstallationId));
        var cloud = new PosStationCloud(new PosStationProvisioner(new PosStationCloudClient(http,
                () => ValueTask.FromResult<string?>(brand.ApiBase), () => brand.Domain, () => auth.Sessions.CurrentIdTokenAsync()), Station!),
            "garvora:" + SyncRuntime.CloudOf(brand), brand.Domain, () => LocationId, sync.InstallationId,
            new Person("staff", Me.Sub), () => UseStation(sync, Station));
        (Content as DockPanel)?.Children.OfType<WrapPanel>().FirstOrDefault()?.Children.Add(PosViews.Button("Offline mode",
            () => Show(new PosStationPanel(Station!, cloud, () => Outlook(Station!, true)))));
    }

    /// <summary>019's outlook lines of the station's passes: days left and their renewal.</summary>
    private IReadOnlyList<AutonomyLine> Outlook(PosStation station, bool sessionLive) =>
        OfflineOutlook.Lines(station.Readiness() is { Provisioned: true } r
                ? new BundleFacts(true, r.DeviceRevoked, r.KeyLost, r.BundleVersion, r.BundleExp, r.BundleSyncUntil, r.AutonomyDays)
                : null,
            Renewer?.State, sessionLive, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, null, null,
            ms => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("d"),
            ms => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm"));
}
