/*
 * Shows the state of this PC's bridge, its devices, the account's bridges, any pending bridge
 * offer, the installer's progress and the LAN pairing. The constructor subscribes to the install,
 * offer and LAN link values and starts LoadAsync. That load probes the local port, reads devices
 * only when a port answered, reads the account's bridges, and lets the till decide on an offer.
 * BridgeScreenState.Of folds the probe result, the probe's completion, the presence of a LAN link
 * and the expanded flag into the card that Render draws. Installing reruns the whole load
 * afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Bridge;
using Garvora.Print.Bridge;

namespace Garvora.App.Pos;

/// <summary>
/// The hardware window (the <c>hardware</c> command): the bridge card as <see cref="BridgeScreenState.Of"/> reads this
/// PC's bridge and the LAN pairing, the bridge's devices (<see cref="BridgeRoster"/>), the account's bridges, the LAN
/// pairing by PIN, and the install and link button running <see cref="BridgeInstallFlow"/> with its reported state;
/// the bridge offer, when one is due, with "Not now".
/// </summary>
internal sealed class PosHardwarePage : PosPage
{
    /// <summary>
    /// The boxes are fields, so their text survives redraws.
    /// </summary>
    private readonly TextBox _host = Box(140), _port = Box(60), _pin = Box(80), _fingerprint = Box(240);
    /// <summary>
    /// The port the probe found; it is null both before the probe ends and when nothing answered,
    /// and _checked tells those two apart.
    /// </summary>
    private int? _localPort;
    /// <summary>
    /// _lanOpen is set only by the LAN pairing button and is never cleared on this page.
    /// </summary>
    private bool _checked, _lanOpen;
    private BridgeRoster? _devices;
    private IReadOnlyList<BridgeAccountEntry> _account = [];

    public PosHardwarePage(PosMode till) : base(till)
    {
        Listen(till.BridgeInstall);
        Listen(till.BridgeOffer);
        Listen(till.LanLink);
        Draw();
        _ = LoadAsync();
    }

    private static TextBox Box(int width) => new() { MinWidth = width, Margin = new Thickness(4) };

    private async Task LoadAsync()
    {
        try
        {
            _localPort = await Till.BridgePorts.ProbeAsync(CancellationToken.None);
            _checked = true;
            // Devices are read only from the probed port; with no port the roster stays null and
            // no device lines show.
            _devices = _localPort is { } port ? await Till.BridgePorts.DevicesAsync(port, CancellationToken.None) : null;
            _account = await Till.BridgePorts.AccountBridgesAsync(CancellationToken.None);
            // The offer decision runs last, once the probed port is known, under the settings
            // trigger.
            await Till.DecideBridgeOfferAsync(BridgeNeedTrigger.Settings, _localPort);
        }
        catch (Exception ex) { Till.Ports.Flash(ex.Message); }
        // A throw stops the remaining reads and keeps the fields already set; the page redraws
        // either way.
        Draw();
    }

    protected override UIElement Render()
    {
        var lan = Till.LanLink.Value;
        var install = Till.BridgeInstall.Value;
        // Of receives only whether a LAN link exists, not the link itself.
        var card = BridgeScreenState.Of(_localPort, _checked, lan is not null, _lanOpen);
        // The local line has three cases: a port answered, probing ended with none, or probing is
        // still running.
        var page = PosViews.Column(PosViews.Text(card.Local switch
        {
            BridgeScreenLocal.Connected => $"This PC's bridge answers on port {_localPort}.",
            BridgeScreenLocal.Missing => "No bridge answers on this PC.",
            _ => "Looking for this PC's bridge…",
        }));
        if (card.LanNote == BridgeScreenLanNote.PairIsBackup) page.Children.Add(PosViews.Text("The LAN pairing stands by as its backup."));
        if (card.LanNote == BridgeScreenLanNote.NoBridgeAnywhere) page.Children.Add(PosViews.Text("No bridge on this PC and none paired on the network."));

        // Each device line reads as role, name, model in brackets, then health and message; the
        // model and message parts are left out when null.
        if (_devices is BridgeRoster.Ok ok)
            foreach (var d in ok.Devices)
                page.Children.Add(PosViews.Text($"{d.Role}: {d.Name}{(d.Model is null ? "" : $" ({d.Model})")} — {d.Health}{(d.Message is null ? "" : ", " + d.Message)}"));
        else if (_devices is BridgeRoster.Unavailable u) page.Children.Add(PosViews.Text("Devices: " + u.Reason));

        // Each account bridge is named by its host name or its id. The line adds whether it serves
        // this location and, when any, its device kinds.
        foreach (var b in _account)
            page.Children.Add(PosViews.Text($"Bridge {b.HostName ?? b.BridgeId}: {(b.Online ? "online" : "offline")}"
                + $"{(b.Serves(Till.LocationId) ? ", serves this location" : "")}{(b.DeviceKinds.Count > 0 ? ", " + string.Join(", ", b.DeviceKinds) : "")}"));

        // The pattern binds the current offer and skips the row when it is None.
        if (Till.BridgeOffer.Value is var offer and not BridgeOfferReason.None)
            page.Children.Add(PosViews.Row([
                PosViews.Text(offer switch
                {
                    BridgeOfferReason.Fiscal => "The fiscal register needs this PC's bridge.",
                    BridgeOfferReason.Print => "The printers need this PC's bridge.",
                    BridgeOfferReason.ThisPcRegistered => "This PC is registered as a bridge but its bridge does not answer.",
                    BridgeOfferReason.FiscalCountry => "The fiscal rules here need devices on a bridge.",
                    _ => "Install the bridge on this PC and link it to this location.",
                }),
                PosViews.Button("Not now", () =>
                {
                    // Not now snoozes the offer and leaves for the taking page.
                    Till.SnoozeBridgeOffer();
                    Till.Show(new PosTakingPage(Till));
                }),
            ]));
        // The button is disabled while an install is busy and when the till has no location. After
        // installing, the full load reruns so the card shows the new bridge.
        page.Children.Add(PosViews.Button("Install and link", async () =>
        {
            await Till.InstallBridgeAsync();
            await LoadAsync();
        }, Till, !install.Busy && Till.LocationId != ""));
        // For example, with Percent 40, a failure set and a location name, the line reads the
        // step, " 40%", ": " and the failure, then " — " and the name. Each part is dropped when
        // it is unset.
        if (install.Step != BridgeInstallStep.Idle)
            page.Children.Add(PosViews.Text($"{install.Step}{(install.Percent is { } p ? $" {p}%" : "")}"
                + $"{(install.Failure != BridgeInstallFailure.None ? ": " + install.Failure : "")}{(install.LocationName is { } n ? " — " + n : "")}"));

        // The LAN section has three states: a collapsed button, the paired link with Unpair (which
        // clears LanLink), or the pairing form.
        if (!card.LanExpanded)
            page.Children.Add(PosViews.Button("LAN pairing", () => { _lanOpen = true; Draw(); }));
        else if (lan is not null)
            page.Children.Add(PosViews.Row([PosViews.Text($"Paired with the LAN bridge {lan.Host}:{lan.Port}."),
                PosViews.Button("Unpair", () => Till.LanLink.Value = null)]));
        else
            page.Children.Add(PosViews.Row([PosViews.Text("LAN bridge"), _host, _port, PosViews.Text("PIN"), _pin,
                PosViews.Text("Fingerprint"), _fingerprint, PosViews.Button("Pair", PairAsync, Till)]));
        return page;
    }

    /// <summary>Pairs with the LAN bridge by its PIN over TLS pinned to the fingerprint it shows.</summary>
    private async Task PairAsync()
    {
        // A port that is not an integer ends the attempt without a message.
        if (!int.TryParse(_port.Text, out var port)) return;
        // Host, PIN and fingerprint are trimmed. The fifth argument is null, and the machine name
        // is passed along.
        var outcome = await new BridgePrintClient().PairAsync(_host.Text.Trim(), port, _pin.Text.Trim(), _fingerprint.Text.Trim(),
            null, Environment.MachineName);
        // Only Success stores the link; each failure kind flashes its own text, and Failed flashes
        // its detail.
        if (outcome is LanPairOutcome<BridgeLink>.Success s) Till.LanLink.Value = s.Pair;
        else Till.Ports.Flash(outcome switch
        {
            LanPairOutcome<BridgeLink>.InvalidPin => "Wrong PIN.",
            LanPairOutcome<BridgeLink>.RateLimited => "Too many tries: wait a moment.",
            LanPairOutcome<BridgeLink>.FingerprintChanged => "The bridge shows another fingerprint.",
            LanPairOutcome<BridgeLink>.Failed f => f.Detail,
            _ => "The bridge could not be paired.",
        });
    }
}
