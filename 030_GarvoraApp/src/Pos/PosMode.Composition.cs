using System.IO;
using Garvora.Core.Net;
using Garvora.Core.Staff;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Pos.Card;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Print;
using Garvora.Print.Bridge;
using Garvora.Sync;

namespace Garvora.App.Pos;

/// <summary>
/// The till's joins that <see cref="ComposeAsync"/> leans on: the bridge this till is paired with (027's pairing,
/// kept in the app's print setup) or the one on this PC, the card terminal and printers over it, the approval of a
/// card payment that closes its charge record, the venue the session works at, and the resumes that run when the
/// till opens and whenever the backend is reachable again.
/// </summary>
internal sealed partial class PosMode
{
    private PrintSetupStore _printSetup = null!;
    private readonly BridgePrintClient _bridge = new();

    /// <summary>The card terminal: the paired bridge's when one is paired, else the bridge on this PC (chosen again with
    /// the pairing, <see cref="FollowBridge"/>).</summary>
    public BridgeTerminalClient Terminal { get; private set; } = null!;

    /// <summary>Pairs the till with a LAN bridge by its PIN (027's flow); the pairing is kept in the print setup.</summary>
    public LanPairFlow<BridgeLink> Pairing { get; private set; } = null!;

    /// <summary>The precheck/fiscal printer (LAN bridge first, the cloud relay after) the printing commands use.</summary>
    public PrecheckPrinter Precheck { get; private set; } = null!;

    /// <summary>The same printer with failed slips kept for a retry (<see cref="PrintFailures"/>).</summary>
    public TrackedSlipPrinter Slips { get; private set; } = null!;

    public PrintFailureLog PrintFailures { get; } = new();

    /// <summary>The till's own journal (shifts, receipts, order signals) and its transports.</summary>
    public SyncRuntime TillSync { get; private set; } = null!;

    /// <summary>The paired bridge's link, or this PC's bridge when one answers; null when there is none.</summary>
    public async Task<BridgeLink?> BridgeAsync(CancellationToken ct = default) =>
        _printSetup.State.Bridge ?? (await BridgePrintClient.FindLocalBridgeAsync(600, ct) is int port ? BridgeLink.Loopback(port) : null);

    /// <summary>The paired bridge as a card terminal pair. 027's pairing keeps no scopes: its token is a protocol-v1
    /// token, which grants every scope, the terminal's among them.</summary>
    private static LanTerminalPair? PairOf(BridgeLink? link) => link is null ? null
        : new LanTerminalPair(link.Host, link.Port, link.Token, link.Fingerprint, new HashSet<string> { LanTerminalPair.TerminalScope });

    private void ComposeBridge(string root, string deviceId, IHardwareCommands relay, Func<bool> relayConnected)
    {
        _printSetup = new PrintSetupStore(Path.Combine(root, "print", "setup.json"));
        Pairing = new LanPairFlow<BridgeLink>(() => _printSetup.State.Bridge, link => link.Fingerprint ?? "",
            link => _printSetup.Update(s => s with { Bridge = link }),
            (host, port, pin, fp) => _bridge.PairAsync(host, port, pin, fp, deviceId, Environment.MachineName));
        _stop.Add(Pairing.Dispose);
        Terminal = TerminalOf(_printSetup.State.Bridge);
        Precheck = new PrecheckPrinter(PrintOnBridgeAsync, relay, relayConnected);
        Slips = new TrackedSlipPrinter(Precheck, PrintFailures);
    }

    /// <summary>A card payment the terminal approved is recorded; once it is, its charge record is closed, so the
    /// next card sale at the venue charges instead of opening a recovery.</summary>
    private async Task CardApprovedAsync(CardChargeRequest req, string opId, CardTerminalPayment payment, ReaderTip tip)
    {
        if (await Checkout.CardApprovedAsync(req, opId, payment, tip)) Ports.Card!.Settled(req.LocationId, opId);
    }

    /// <summary>The venue the session works at (a staff member's own location) when the monitor lists it, else the
    /// first it lists.</summary>
    private static async Task<string> VenueAsync(StaffLocationScope scope, IReadOnlyList<Garvora.Core.Models.LocationInfo> locations)
    {
        string? primary;
        try { primary = (await scope.ResolveAsync()).PrimaryLocationId; }
        catch (Exception ex) when (ex is not OperationCanceledException) { primary = scope.Last?.PrimaryLocationId; }
        return (locations.FirstOrDefault(l => l.Id == primary) ?? locations.FirstOrDefault())?.Id ?? "";
    }

    /// <summary>The sales whose receipt or fiscal step was left unfinished, and the refunds accepted but not yet
    /// completed, are taken up again.</summary>
    private async Task ResumeAsync()
    {
        try
        {
            await Controller.ResumeSalesAsync(_life.Token);
            if (LocationId != "") await Controller.ResumeAcceptedRefundsAsync(LocationId, _life.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Ports.Flash(ex.Message); }
    }
}
