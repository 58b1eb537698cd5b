/*
 * Drives voice commands into the back office's data. AdminVoiceHandler acts through
 * RepositoryVoiceHost over MenuRepository and LocationsRepository on the BusinessRig, and a
 * VoiceHost session takes typed text through confirm and pick steps. Each write lands as a signal
 * file under the owner's menu-items or locations prefix, which the tests list with SignalsAsync
 * and inspect. A navigation command instead raises the host's Navigated event and changes
 * CurrentPage.
 */
using Garvora.Business.Locations;
using Garvora.Business.Menu;
using Garvora.Business.Voice;
using Garvora.Tests.Auth;
using Garvora.Tests.Voice;
using Garvora.Voice;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class VoiceJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_spoken_price_change_is_written_through_the_admin_adapter()
    {
        // The menu profile is seeded first so that dish-1 and its category exist for the host to
        // resolve.
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, MenuRepository.ProfileKey(await _rig.OwnerIdAsync()),
            """{"menu-items":{"cat-1":{"type":"group","id":"cat-1","name":"Soups"},"dish-1":{"type":"item","id":"dish-1","name":"Kharcho","categoryId":"cat-1","price":8}}}""");
        var host = new RepositoryVoiceHost(new MenuRepository(_rig.Env), new LocationsRepository(_rig.Env), "en");
        // RefreshMenu is not awaited; the loop checks every 20 ms, up to 250 times (about five
        // seconds), until the categories have loaded.
        host.RefreshMenu();
        for (var i = 0; host.Categories.Count == 0 && i < 250; i++) await Task.Delay(20);
        var voice = new AdminVoiceHandler(host, _ => Task.CompletedTask);

        // A full command with a new price of 9.5 writes one update for dish-1.
        var outcome = await voice.HandleAsync(new VoiceCommand { Action = "update_price", ItemId = "dish-1", NewPrice = 9.5 });
        Assert.IsType<VoiceOutcome.Ok>(outcome);
        // Without a price nothing is written and the failure is spoken.
        Assert.IsType<VoiceOutcome.Failed>(await voice.HandleAsync(new VoiceCommand { Action = "update_price", ItemId = "dish-1" }));

        // Assert.Single shows that only the priced command wrote a signal; the one without a price
        // wrote nothing.
        var written = Assert.Single(await _rig.SignalsAsync($"users/{await _rig.OwnerIdAsync()}/menu-items/")).Body;
        Assert.Equal("dish-1", written["itemId"]!.GetValue<string>());
        Assert.Equal(9.5, written["updates"]!["price"]!.GetValue<double>());

        VoiceTab? shown = null;
        host.Navigated += t => shown = t;
        // Opening location settings writes nothing: the host reports the Locations tab through
        // Navigated and sets CurrentPage to locations.
        Assert.IsType<VoiceOutcome.Navigated>(await voice.HandleAsync(new VoiceCommand { Action = "open_location_settings" }));
        Assert.Equal(VoiceTab.Locations, shown);
        Assert.Equal("locations", host.CurrentPage);
    }

    [Fact]
    public async Task A_spoken_service_fee_type_change_leaves_the_charge_switched_on()
    {
        var host = new RepositoryVoiceHost(new MenuRepository(_rig.Env), new LocationsRepository(_rig.Env), "en");
        var voice = new AdminVoiceHandler(host, _ => Task.CompletedTask);

        // No menu is seeded here, since a service fee change touches only the location's settings.
        Assert.IsType<VoiceOutcome.Ok>(await voice.HandleAsync(new VoiceCommand { Action = "update_service_fee", LocationId = "loc-1", ServiceFeeType = "fixed" }));

        var settings = Assert.Single(await _rig.SignalsAsync($"users/{await _rig.OwnerIdAsync()}/locations/loc-1/")).Body["settings"]!.AsObject();
        Assert.Equal("fixed", settings["serviceChargeType"]!.GetValue<string>());
        // The written settings carry the new type but no serviceChargeEnabled key, so the change
        // leaves that switch as it was.
        Assert.False(settings.ContainsKey("serviceChargeEnabled"));
    }

    [Fact]
    public async Task A_new_dish_with_no_category_asks_which_one_and_lands_in_the_one_picked()
    {
        var host = new VoiceHost(_rig);
        await host.MenuAsync("""{"menu-items":{"c1":{"type":"group","id":"c1","name":"Soups"},"c2":{"type":"group","id":"c2","name":"Mains"}}}""");
        var session = host.Session(out _);

        await session.SubmitTextAsync("add Kharcho");
        // Confirming a dish with no category writes nothing yet; it moves to a question with the
        // groups as candidates, in menu order.
        await session.ConfirmAsync();
        Assert.Equal((VoicePhase.Confirming, "Which category?"), (session.State.Phase, session.State.Message));
        var picks = session.State.Command!.Candidates!;
        Assert.Equal(["Soups", "Mains"], picks.Select(c => c.ItemName));

        // Picking the second candidate, Mains with id c2, and confirming again writes the single
        // creation signal.
        await session.PickCandidateAsync(picks[1].ItemId);
        await session.ConfirmAsync();
        var created = Assert.Single(await _rig.SignalsAsync($"users/{await _rig.OwnerIdAsync()}/menu-items/")).Body;
        Assert.Equal(("c2", "Kharcho"), (created["categoryId"]!.GetValue<string>(), created["menuItem"]!["name"]!.GetValue<string>()));
    }
}
