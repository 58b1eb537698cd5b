/*
 * Makes the selected venue shared state: picking a row stores it on the voice host. Every
 * delivery, zone and courier action then reads the host's Selected, not the list. Add, archive and
 * restore report the result and reload. The reload marks the selected venue with a check and asks
 * the voice host to refresh its locations. Delivery edits read the raw profile fresh each time,
 * derive a patch from the old and new settings, and save only that patch.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Data;
using Garvora.Business.Delivery;
using Garvora.Business.Locations;
using Garvora.Business.Voice;

namespace Garvora.App.Business;

/// <summary>
/// The locations tab: the owner's venues of <see cref="LocationsRepository"/> (the one picked is the back office's
/// selected venue), a venue added or archived, its delivery settings (auto-dispatch and courier offers, through
/// <see cref="DeliveryConfigCodec"/>) and a delivery zone switched on or off (<see cref="DeliveryZoneToggle"/>), its couriers (<see cref="CouriersRepository"/>) and an order's delivery
/// progress (<see cref="DeliveryProgressRepository"/>).
/// </summary>
internal sealed class LocationsTab : TabPage
{
    private readonly LocationsRepository _locations;
    private readonly CouriersRepository _couriers;
    private readonly DeliveryProgressRepository _progress;
    private readonly RepositoryVoiceHost _voice;

    public LocationsTab(BusinessEnv env, RepositoryVoiceHost voice)
    {
        _locations = new LocationsRepository(env);
        _couriers = CouriersRepository.Of(env);
        _progress = DeliveryProgressRepository.Of(env);
        _voice = voice;
        // A change made by voice shows here while the tab is open.
        Loaded += (_, _) => _voice.EditorsRefreshed += Reload;
        // Unsubscribing when the tab leaves the screen ends the host's hold on this tab's Reload,
        // so hidden tabs stop reloading.
        Unloaded += (_, _) => _voice.EditorsRefreshed -= Reload;
        List.SelectionChanged += (_, _) =>
        {
            if (Selected<LocationInfo>() is { } loc) _voice.Selected = loc;
        };
        var name = Field();
        var currency = Field(50);
        var country = Field(40);
        Action("Add venue (name, currency, country)", async () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return;
            var (_, result) = await _locations.CreateLocationAsync(name.Text.Trim(), currency.Text.Trim(), country.Text.Trim());
            Report(result);
            await LoadAsync();
        });
        Action("Archive", async () =>
        {
            if (Selected<LocationInfo>() is { } loc) Report(await _locations.ArchiveLocationAsync(loc.Id));
            await LoadAsync();
        });
        Action("Restore", async () =>
        {
            if (Selected<LocationInfo>() is { } loc) Report(await _locations.RestoreLocationAsync(loc.Id));
            await LoadAsync();
        });
        Action("Auto-dispatch on / off", () => EditDeliveryAsync(d => d with { AutoDispatch = !d.AutoDispatch }));
        Action("Courier offers on / off", () => EditDeliveryAsync(d => d with { OfferMode = !d.OfferMode }));
        var zone = Field(90);
        Action("Zone on / off (id or name)", () => ToggleZoneAsync(zone.Text.Trim()));
        Action("Couriers", async () =>
        {
            if (_voice.Selected is not { } loc) return;
            var read = await _couriers.ReadAsync(loc.Id);
            Status.Text = read.Snapshot is { } s
                ? string.Join("; ", s.Couriers.Select(c => $"{c.Name}: {c.State}{(c.Online ? ", online" : "")}, {c.ActiveOrders} orders"))
                : "Couriers: " + read.Failure;
        });
        var order = Field(140);
        Action("Delivery progress (domain/order)", async () =>
        {
            // The text is split at the first slash only and both parts are trimmed, e.g. "shop /
            // 123/4" gives "shop" and "123/4". Input with no slash does nothing.
            var parts = order.Text.Split('/', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2) return;
            var track = await _progress.TrackAsync(parts[0], parts[1]);
            // The tracking text and the proof-of-delivery link are fetched one after the other and
            // shown together.
            var pod = await _progress.PodLinkAsync(parts[0], parts[1]);
            Status.Text = $"{track}; proof of delivery: {pod}";
        });
    }

    /// <summary>
    /// BeginInvoke posts the reload to the UI thread without waiting, and nothing awaits the posted
    /// work. The lambda therefore catches and shows its own failure.
    /// </summary>
    private void Reload() => Dispatcher.BeginInvoke(async () =>
    {
        try { await LoadAsync(); }
        catch (Exception e) { Status.Text = e.Message; }
    });

    /// <summary>
    /// The repository calls back with a snapshot, and the list is redrawn on the UI thread through
    /// Dispatcher.Invoke.
    /// </summary>
    protected override Task LoadAsync() => _locations.LoadLocationsAsync(s => Dispatcher.Invoke(() =>
    {
        Show(s.Value, l => $"{l.DisplayName} ({l.Currency})" + (l.Id == _voice.Selected?.Id ? "  ✓" : ""));
        _voice.RefreshLocations();
    }));

    /// <summary>The selected venue's delivery settings, changed and saved as the codec's patch.</summary>
    private async Task EditDeliveryAsync(Func<DeliveryBehaviorDraft, DeliveryBehaviorDraft> edit)
    {
        if (_voice.Selected is not { } loc) return;
        JsonObject? raw = null;
        // The callback sets raw. When no profile is delivered it stays null and nothing is
        // changed.
        await _locations.LoadProfileRawAsync(loc.Id, s => raw = s.Value);
        if (raw is null) return;
        var old = DeliveryConfigCodec.BehaviorOf(raw);
        var changed = edit(old);
        // When the codec gives no patch, its errors for the changed settings are shown and nothing
        // is saved.
        if (DeliveryConfigCodec.Patch(old, changed) is not { } patch) { Status.Text = string.Join(", ", DeliveryConfigCodec.Errors(changed)); return; }
        Report(await _locations.SaveLocationAsync(loc.Id, patch));
        // Appended to the text Report just set, so the saved-or-not result and the new toggles
        // show together.
        Status.Text += $" — auto-dispatch {(changed.AutoDispatch ? "on" : "off")}, courier offers {(changed.OfferMode ? "on" : "off")}";
    }

    /// <summary>The selected venue's zone named <paramref name="zoneText"/> switched, planned over the freshly read profile;
    /// switching off the last zone on asks first, with the tariff that then applies.</summary>
    private async Task ToggleZoneAsync(string zoneText)
    {
        if (_voice.Selected is not { } loc || zoneText.Length == 0) return;
        JsonObject? raw = null;
        await _locations.LoadProfileRawAsync(loc.Id, s => raw = s.Value);
        if (raw is null) return;
        var view = DeliveryConfigCodec.FromProfile(raw);
        if (view.Zones.FirstOrDefault(z => z.Id == zoneText || z.Name == zoneText) is not { } zone) { Status.Text = "No such zone"; return; }
        // The flag to write is the zone's current Disabled, so a disabled zone is switched on and
        // an enabled one off.
        var enabled = zone.Disabled;
        var plan = DeliveryZoneToggle.PlanFor(raw, zone, enabled);
        var text = ZoneToggleText.ForLocale(_voice.Locale);
        // The box appears only when the plan needs the last-zone confirm, and Cancel stops the
        // toggle. The message prices the fallback tariff in the venue's currency with up to two
        // decimals, e.g. 4.5 shows as "4.5 USD".
        if (DeliveryZoneToggle.NeedsLastZoneConfirm(plan, enabled) && MessageBox.Show(
                DeliveryZoneToggle.LastZoneOffMessage(text, DeliveryZoneToggle.FallbackTariffOf(view.Tariff), m => $"{m:0.##} {loc.Currency}"),
                text.LastOffTitle, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        // A plan other than Write saves nothing and shows its type name beside the zone's name.
        if (plan is not DeliveryZoneToggle.Plan.Write write) { Status.Text = $"{zone.Name}: {plan.GetType().Name}"; return; }
        var result = await _locations.SaveLocationAsync(loc.Id, write.Patch);
        Report(result);
        // On success the zone's name fills the "name" slot of the locale's on or off text.
        if (result.Success) Status.Text = ZoneToggleText.Fill(enabled ? text.TurnedOn : text.TurnedOff, ("name", zone.Name));
    }
}
