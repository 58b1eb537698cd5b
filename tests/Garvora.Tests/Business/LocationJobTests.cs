/*
 * Saves location profile changes through LocationsRepository and checks the signal files they
 * leave. The first test seeds a profile with two delivery zones, renames the location, reloads it
 * and turns one zone off with a DeliveryZoneToggle plan. The second clears a service charge
 * through LocationCodec.Diff and replays the saved change with DeepMerge.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Business.Delivery;
using Garvora.Business.Locations;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class LocationJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task Settings_are_saved_and_a_delivery_zone_is_switched_off()
    {
        var owner = await _rig.OwnerIdAsync();
        var profile = new JsonObject
        {
            ["name"] = "Nord", ["settings"] = new JsonObject
            {
                ["currency"] = "GEL",
                ["deliveryConfig"] = new JsonObject { ["delivery"] = new JsonObject { ["zones"] = new JsonArray(
                    new JsonObject { ["id"] = "z1", ["name"] = "Centre", ["polygon"] = new JsonArray() },
                    new JsonObject { ["id"] = "z2", ["name"] = "Suburbs", ["polygon"] = new JsonArray() }) } },
            },
        };
        // The profile is seeded straight into the data bucket at its profile key, so the loads
        // below have zones to read.
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, LocationsRepository.LocProfileKey(owner, "loc-1"), profile.ToJsonString());
        var locations = new LocationsRepository(_rig.Env);

        Assert.True((await locations.SaveLocationAsync("loc-1", new JsonObject { ["name"] = "Nord Cafe" })).Success);

        var fresh = new List<Snapshot<JsonObject>>();
        // Loading reports snapshots through the callback, and the last one collected is used.
        await locations.LoadProfileRawAsync("loc-1", fresh.Add);
        var read = fresh.Last().Value;
        var zone = DeliveryConfigCodec.ZonesOf((JsonObject)read["settings"]!["deliveryConfig"]!["delivery"]!).Single(z => z.Id == "z2");
        var plan = Assert.IsType<DeliveryZoneToggle.Plan.Write>(DeliveryZoneToggle.PlanFor(read, zone, enabled: false));
        // Only z2 goes off and z1 stays on, so the plan doesn't report all zones off.
        Assert.False(plan.AllZonesOff);
        Assert.True((await locations.SaveLocationAsync("loc-1", plan.Patch)).Success);

        var signals = await _rig.SignalsAsync($"users/{owner}/locations/loc-1/");
        // Each save leaves one signal, in save order: the rename first, then the zone patch. The
        // zone patch carries the whole zones list, with z2 at index 1.
        Assert.Equal(2, signals.Count);
        Assert.Equal("Nord Cafe", signals[0].Body["name"]!.GetValue<string>());
        var zones = signals[1].Body["settings"]!["deliveryConfig"]!["delivery"]!["zones"]!.AsArray();
        Assert.True(DeliveryZoneToggle.IsDisabled(zones[1]!.AsObject()));
        Assert.False(DeliveryZoneToggle.IsDisabled(zones[0]!.AsObject()));
    }

    [Fact]
    public async Task A_cleared_service_charge_stays_cleared_after_the_save()
    {
        var owner = await _rig.OwnerIdAsync();
        var profile = new JsonObject { ["name"] = "Nord", ["settings"] = new JsonObject { ["serviceCharge"] = 10, ["serviceFeePercent"] = 10 } };
        var draft = LocationCodec.FromProfile(profile);
        // Diff turns the emptied charge into the change to save.
        var delta = LocationCodec.Diff(draft, draft with { ServiceCharge = "" });
        Assert.True((await new LocationsRepository(_rig.Env).SaveLocationAsync("loc-1", delta)).Success);

        // The saved change merged into the profile, as the server does: the charge doesn't come back.
        var saved = Assert.Single(await _rig.SignalsAsync($"users/{owner}/locations/loc-1/")).Body;
        // DeepMerge keeps whatever the change leaves out, so the saved change must carry the
        // clearing itself for the charge to read back empty.
        Assert.Equal("", LocationCodec.FromProfile(DeliveryConfigCodec.DeepMerge(profile, saved)).ServiceCharge);
    }
}
