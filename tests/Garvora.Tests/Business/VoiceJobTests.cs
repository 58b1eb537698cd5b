using Garvora.Business.Locations;
using Garvora.Business.Menu;
using Garvora.Business.Voice;
using Garvora.Tests.Auth;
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
        var host = new RepositoryVoiceHost(new MenuRepository(_rig.Env), new LocationsRepository(_rig.Env), "en");
        var voice = new AdminVoiceHandler(host, _ => Task.CompletedTask);

        var outcome = await voice.HandleAsync(new VoiceCommand { Action = "update_price", ItemId = "dish-1", CategoryId = "cat-1", NewPrice = 9.5 });
        Assert.IsType<VoiceOutcome.Ok>(outcome);
        // Without a price nothing is written and the failure is spoken.
        Assert.IsType<VoiceOutcome.Failed>(await voice.HandleAsync(new VoiceCommand { Action = "update_price", ItemId = "dish-1" }));

        var written = Assert.Single(await _rig.SignalsAsync($"users/{await _rig.OwnerIdAsync()}/menu-items/")).Body;
        Assert.Equal("dish-1", written["itemId"]!.GetValue<string>());
        Assert.Equal(9.5, written["updates"]!["price"]!.GetValue<double>());

        VoiceTab? shown = null;
        host.Navigated += t => shown = t;
        Assert.IsType<VoiceOutcome.Navigated>(await voice.HandleAsync(new VoiceCommand { Action = "open_location_settings" }));
        Assert.Equal(VoiceTab.Locations, shown);
        Assert.Equal("locations", host.CurrentPage);
    }
}
