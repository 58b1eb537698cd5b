using System.IO;
using System.Net.Http;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Device;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;
using Garvora.Pos.Bridge;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Hotel;
using Garvora.Print.Bridge;

namespace Garvora.App.Pos;

/// <summary>
/// The till's hardware window and hotel folios: this PC's bridge (<see cref="PosBridgeInstallPorts"/> under
/// <see cref="BridgeInstallFlow"/>, the offer decided by <see cref="BridgeNeed"/> and snoozed by
/// <see cref="BridgeOfferSnooze"/> under the till's folder), the LAN pairing by PIN, and the location's folios
/// (<see cref="FolioRepository"/>) with the card holds placed on the till's terminal.
/// </summary>
internal sealed partial class PosMode
{
    private bool _bridgeOfferShown;

    public PosBridgeInstallPorts BridgePorts { get; private set; } = null!;
    public BridgeOfferSnooze BridgeSnooze { get; private set; } = null!;
    public StateCell<BridgeInstallState> BridgeInstall { get; } = new(BridgeInstallState.Idle);
    public StateCell<BridgeOfferReason> BridgeOffer { get; } = new(BridgeOfferReason.None);

    /// <summary>The LAN bridge this till is paired with by PIN (027's pairing), or null.</summary>
    public StateCell<BridgeLink?> LanLink { get; } = new(null);

    public FolioRepository Folios { get; private set; } = null!;

    /// <summary>The hold being placed, kept until the terminal answers (<see cref="BarPreauth.ReadPendingHold"/>).</summary>
    public IJournalStorage HoldJournal { get; private set; } = null!;

    public LocationInfo? TillLocation => Monitor.Orders.Locations.FirstOrDefault(l => l.Id == LocationId);

    /// <summary>Joins the hardware window and the folios to the till, then decides the bridge offer of the till's
    /// opening: shown as the hardware page when one is due.</summary>
    private void ComposeHardware(IS3Storing storage, ISessionProviding sessions, StaffApi staff, HttpClient http, string dir)
    {
        // The till's one pairing (print/setup.json): the page's PIN pairing and unpairing are kept there.
        LanLink.Value = _printSetup.State.Bridge;
        LanLink.Changed += link => _printSetup.Update(s => s with { Bridge = link });
        BridgePorts = new PosBridgeInstallPorts(http, staff, () => sessions.Brand.CdnBase, () => sessions.Brand.Domain,
            Path.Combine(dir, "bridge"));
        BridgeSnooze = new BridgeOfferSnooze(Path.Combine(dir, "bridge-offer.json"));
        Folios = new FolioRepository(storage, sessions);
        HoldJournal = new FileJournalStorage(Path.Combine(dir, "holds"));
        _ = CheckTerminalAsync();
        _ = OfferOnOpenAsync();
    }

    /// <summary>Whether the till's card terminal answers, for the bar tab's hold.</summary>
    public StateCell<bool> TerminalReady { get; } = new(false);

    public async Task CheckTerminalAsync() =>
        TerminalReady.Value = await Terminal.StatusAsync(_life.Token) is TerminalAvailability.Available;

    /// <summary>The texts of the till's paper slips and bills.</summary>
    public PrecheckText PaperText { get; } = new("Bill", "Order", "Table", "Printed", "Subtotal", "Discount", "Service fee",
        "Delivery fee", "Tip", "Total", "Not a fiscal document", "This venue has no paper printer",
        "The register cannot print text", "The bridge is not installed on this PC", "The bridge is not running");

    /// <summary>The location's open folios (<see cref="FolioRepository.ReadAsync"/>).</summary>
    public async Task<IReadOnlyList<PosFolio>> OpenFoliosAsync() =>
        (await Folios.ReadAsync(_life.Token)).Value.GetValueOrDefault(LocationId, []).Where(f => f.Status == PosFolio.Open).ToList();

    /// <summary>The ticket charged to the folio's room (<see cref="PosOrderController.ChargeToFolioAsync(string, string, CancellationToken)"/>)
    /// and its slip printed (<see cref="RoomChargeSlipPaper"/>); the error when the charge did not go through.</summary>
    public async Task<string?> ChargeRoomAsync(PosFolio folio)
    {
        var t = Controller.Taking.Value;
        var items = t.Lines.Select(l => new RoomChargeSlipItem(l.Name, l.Quantity, l.LineTotal)).ToList();
        var currency = string.IsNullOrEmpty(folio.Currency) ? TillLocation?.Currency ?? "" : folio.Currency;
        var charged = await Controller.ChargeToFolioAsync(folio.Id, folio.Label ?? folio.Id, _life.Token);
        if (!charged.Ok) return charged.Error ?? "The charge did not go through.";
        var data = RoomChargeSlip.DataFor(new RoomChargeSlipInput(folio, folio.RoomId ?? folio.Label ?? folio.Id, t.Subtotal, currency, items)
            { HotelName = TillLocation?.DisplayName }, TillLocation?.Language ?? "en", BarPreauth.IsoNow(DateTimeOffset.UtcNow), TimeZoneInfo.Local.Id);
        var ap = PrintDoc(RoomChargeSlipPaper.Kind);
        var slip = RoomChargeSlipPaper.Build(data, ap);
        var printed = await PrintDocPaper.PrintCopiesAsync(ap, "room_" + charged.OrderId,
            copy => Slips.PrintAsync(LocationId, slip, copy, PaperText, _life.Token, RoomChargeSlipPaper.Kind));
        return printed is PrecheckOutcome.Failed f ? "Charged; the slip was not printed: " + f.Reason : null;
    }

    /// <summary>Places a hold of <paramref name="amount"/> on the guest's card for the tab, or resumes the one whose
    /// answer was lost; a hold placed is written to the folio.</summary>
    public async Task<PlaceHoldResult> HoldCardAsync(PosFolio tab, string amount)
    {
        var pending = BarPreauth.ReadPendingHold(HoldJournal, LocationId) is { } lost && lost.FolioId == tab.Id ? lost : null;
        var result = pending is not null
            ? await BarPreauth.ResumeHoldAsync(Terminal, pending, HoldJournal, LocationId, Me.Name, ct: _life.Token)
            : await BarPreauth.PlaceHoldAsync(Terminal, pending = new PendingHold(BarPreauth.NewHoldOpId(tab.Id), tab.Id,
                BarPreauth.HoldAmountMinor(amount), string.IsNullOrEmpty(tab.Currency) ? TillLocation?.Currency ?? "" : tab.Currency,
                BarPreauth.IsoNow(DateTimeOffset.UtcNow)), HoldJournal, LocationId, Me.Name, ct: _life.Token);
        if (result is PlaceHoldResult.Held held
            && (await Folios.WriteHoldAsync(Domain, LocationId, tab.Id, held.Hold, Me.Name, _life.Token)).Success)
            BarPreauth.ClearPendingHold(HoldJournal, LocationId, pending.OpId);
        return result;
    }

    /// <summary>Releases the tab's card hold on the terminal and, released, marks it voided on the folio.</summary>
    public async Task<(bool Released, string? Error, bool Unsupported)> ReleaseHoldAsync(PosFolio tab, PosFolioHold hold)
    {
        var released = await BarPreauth.ReleaseHoldAsync(Terminal, hold, ct: _life.Token);
        if (released.Released)
            await Folios.WriteHoldAsync(Domain, LocationId, tab.Id, hold with { Status = "voided", At = BarPreauth.IsoNow(DateTimeOffset.UtcNow) },
                Me.Name, _life.Token);
        return released;
    }

    /// <summary>Settles the tab by card: the card hold pays it when it covers the balance (<see cref="FolioSettleRun"/>),
    /// with the settlement's receipt and the folio's payment.</summary>
    public Task<FolioSettleResult> SettleByCardAsync(PosFolio tab)
    {
        var shift = OpenShift.Value?.Id ?? "";
        return FolioSettleRun.RunAsync(tab, FolioSettle.Plan(tab, FolioStay.Free, FolioSettle.Card, "", false, ""), new FolioSettleDeps(Terminal,
            async (plan, ct) =>
            {
                var r = await Controller.RecordFolioSettleReceiptAsync(LocationId, shift, plan, tab.Label ?? tab.Id, ct: ct);
                return new FolioReceiptOutcome(!r.Refused && (r.Receipt is not null || r.ReceiptPending), r.Receipt?.Id ?? r.ReceiptOpId, r.ReceiptPending);
            },
            (signal, ct) => Folios.WriteUpdateAsync(Domain, LocationId, tab.Id, signal, ct),
            (hold, ct) => Folios.WriteHoldAsync(Domain, LocationId, tab.Id, hold, Me.Name, ct),
            () => DateTimeOffset.UtcNow, shift, TillLocation?.Currency ?? ""), _life.Token);
    }

    /// <summary>The folios' folder on the orders bucket: the location's domain.</summary>
    private string Domain => TillLocation?.S3Prefix ?? "";

    private async Task OfferOnOpenAsync()
    {
        // A till where the country's fiscal rules need devices asks for its fiscal register, any other for its printers.
        var trigger = BridgeNeed.CountryNeedsDevice(TillLocation?.Country) ? BridgeNeedTrigger.Fiscal : BridgeNeedTrigger.Print;
        if (await DecideBridgeOfferAsync(trigger) != BridgeOfferReason.None) Show(new PosHardwarePage(this));
    }

    /// <summary>The bridge offer for <paramref name="trigger"/> from this PC's bridge, the LAN pairing and the account's
    /// bridges; an offer outside the settings is made once a run.</summary>
    public async Task<BridgeOfferReason> DecideBridgeOfferAsync(BridgeNeedTrigger trigger, int? localPort = null)
    {
        var local = localPort ?? await BridgePorts.ProbeAsync(_life.Token);
        IReadOnlyList<BridgeAccountEntry>? account;
        try { account = await BridgePorts.AccountBridgesAsync(_life.Token); }
        catch (StaffApiException) { account = null; } // not loaded: decided as BridgeNeed decides without the roster
        var now = DateTimeOffset.UtcNow;
        var reason = BridgeNeed.Decide(new BridgeNeedInput(trigger, local is not null, LanLink.Value is not null, LocationId,
            TillLocation?.Country, account, Environment.MachineName, BridgeSnooze.IsSnoozed(LocationId, now), _bridgeOfferShown));
        if (reason != BridgeOfferReason.None && trigger != BridgeNeedTrigger.Settings) _bridgeOfferShown = true;
        BridgeOffer.Value = reason;
        return reason;
    }

    /// <summary>"Not now": the offer stays away from this location for <see cref="BridgeOfferSnooze.Period"/>.</summary>
    public void SnoozeBridgeOffer()
    {
        BridgeSnooze.Snooze(LocationId, DateTimeOffset.UtcNow);
        BridgeOffer.Value = BridgeOfferReason.None;
    }

    /// <summary>Installs this PC's bridge when none answers and links it to the till's location, each step reported.</summary>
    public Task<BridgeInstallState> InstallBridgeAsync() =>
        new BridgeInstallFlow(BridgePorts).RunAsync(LocationId, TillLocation?.DisplayName, Environment.MachineName,
            state => BridgeInstall.Value = state, _life.Token);
}
