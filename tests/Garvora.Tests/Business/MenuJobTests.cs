/*
 * Creates a dish and stops it until a given time through MenuRepository. It then checks the two
 * menu-item signals written under the owner's prefix: a create carrying the dish, and an update
 * carrying the stop-list flag and its end time.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Menu;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class MenuJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_dish_is_added_and_put_on_the_stop_list()
    {
        var menu = new MenuRepository(_rig.Env);
        var created = await menu.CreateDishAsync("cat-1", "Soups",
            new JsonObject { ["id"] = "dish-1", ["name"] = "Borscht", ["price"] = 12.5 });
        Assert.True(created.Success, created.Error);
        // The stop flag and the until time passed here come back unchanged in the update's
        // stoplist and stoplistUntil fields.
        var stopped = await menu.Set86Async("cat-1", "dish-1", true, "2030-01-01T00:00:00Z");
        Assert.True(stopped.Success, stopped.Error);

        var owner = await _rig.OwnerIdAsync();
        var signals = await _rig.SignalsAsync($"users/{owner}/menu-items/");
        Assert.Equal(2, signals.Count);
        Assert.All(signals, s => Assert.EndsWith(".menu-item.update.json", s.Key));
        // Both signals share the update suffix, so the create is told apart by its action field
        // and the stop by its itemId.
        var create = signals.Single(s => s.Body["action"]?.GetValue<string>() == "create").Body;
        Assert.Equal("Borscht", create["menuItem"]!["name"]!.GetValue<string>());
        var stop = signals.Single(s => s.Body["itemId"]?.GetValue<string>() == "dish-1").Body;
        Assert.True(stop["updates"]!["stoplist"]!.GetValue<bool>());
        Assert.Equal("2030-01-01T00:00:00Z", stop["updates"]!["stoplistUntil"]!.GetValue<string>());
    }
}
