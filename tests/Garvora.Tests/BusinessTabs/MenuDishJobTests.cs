using System.Text;
using System.Text.Json.Nodes;
using Garvora.App.Business;
using Garvora.Business.Data;
using Garvora.Business.Images;
using Garvora.Business.Menu;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;

namespace Garvora.Tests.BusinessTabs;

/// <summary>The menu tab's dish jobs (<see cref="MenuDishJobs"/>) over the back office's host seams and repositories: a
/// dish in or out of a venue by 015's membership rules, read from the stored canon and written as dish-update signals,
/// and a photo uploaded and written to the dish.</summary>
[Collection(AuthCollection.Name)]
public sealed class MenuDishJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    private async Task StoreDishAsync(string owner, string id, JsonObject locationPrices) =>
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, MenuRepository.DishKey(owner, id), new JsonObject
        {
            ["id"] = id, ["name"] = "Borscht", ["categoryId"] = "cat-1", ["price"] = 12.5, ["locationPrices"] = locationPrices,
        }.ToJsonString());

    [Fact]
    public async Task A_shared_dish_is_not_taken_out_and_its_last_venue_goes_only_when_confirmed()
    {
        var owner = await _rig.OwnerIdAsync();
        var host = new BusinessHostApis(_rig.Env);
        var asked = 0;
        await StoreDishAsync(owner, "dish-1", []);
        await StoreDishAsync(owner, "dish-2", new JsonObject { ["loc-1"] = 12.5 });
        var last = new Dictionary<string, double> { ["loc-1"] = 12.5 };

        Assert.StartsWith("Sold at every venue: nothing was taken out",
            await MenuDishJobs.ToggleVenueAsync(host, "dish-1", "cat-1", new Dictionary<string, double>(), "loc-1", () => ++asked > 0));
        Assert.Equal("Kept at this venue", await MenuDishJobs.ToggleVenueAsync(host, "dish-2", "cat-1", last, "loc-1", () => false));
        Assert.Empty(await _rig.SignalsAsync($"users/{owner}/menu-items/"));

        Assert.Equal("Taken out of its last venue: now sold at every venue",
            await MenuDishJobs.ToggleVenueAsync(host, "dish-2", "cat-1", last, "loc-1", () => ++asked > 0));
        Assert.Equal(1, asked);
        var signal = Assert.Single(await _rig.SignalsAsync($"users/{owner}/menu-items/")).Body;
        Assert.Equal("dish-2", signal["itemId"]!.GetValue<string>());
        Assert.Empty(signal["updates"]!["locationPrices"]!.AsObject());
    }

    [Fact]
    public async Task An_uploaded_photo_is_stored_and_its_path_and_version_written_to_the_dish()
    {
        var owner = await _rig.OwnerIdAsync();
        var images = new ImageRepository(_rig.Env);
        await _rig.Auth.CreateBucketAsync(images.PhotoBucket);
        var dish = new DishSummary("dish-1", "Borscht", new Dictionary<string, string>());

        var saved = await MenuDishJobs.UploadPhotoAsync(images, new MenuRepository(_rig.Env), "cat-1", dish,
            Encoding.UTF8.GetBytes("photo bytes"), ".jpg");

        Assert.True(saved.Success);
        Assert.Equal("photo bytes", await _rig.Owner.Storage.DownloadTextAsync(images.PhotoBucket, $"users/{owner}/menu-photos/dish-1/original.jpg"));
        var updates = Assert.Single(await _rig.SignalsAsync($"users/{owner}/menu-items/")).Body["updates"]!;
        Assert.Equal("menu-photos/dish-1/original.jpg", updates["imagePath"]!.GetValue<string>());
        Assert.True(updates["imageVersion"]!.GetValue<long>() > 0);
        Assert.Equal(1, updates["imageCount"]!.GetValue<int>());
    }
}
