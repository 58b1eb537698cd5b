/*
 * Tests the menu tab's dish jobs over the back office host and the menu and image repositories.
 * Some tests store dish files or a profile directly and check the dish-update signals the jobs
 * write. Others create items through the repository, drain the pipeline so the signals reach the
 * stored menu, and read them back with fresh loads. Every read helper drains first and checks that
 * nothing was refused, because loads only see applied signals.
 */
using System.Text;
using System.Text.Json.Nodes;
using Garvora.App.Business;
using Garvora.Business.Data;
using Garvora.Business.Images;
using Garvora.Business.Menu;
using Garvora.OrderPipeline.Stub;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;

namespace Garvora.Tests.BusinessTabs;

/// <summary>The menu tab's dish jobs (<see cref="MenuDishJobs"/>) over the back office's host seams and repositories: a
/// dish in or out of a venue by 015's membership rules, read from the stored canon and written as dish-update signals,
/// a photo uploaded and written to the dish, and a dish made, edited and given its stock fields, read back through
/// <see cref="MenuRepository"/> once the order pipeline stand-in has applied the signals.</summary>
[Collection(AuthCollection.Name)]
public sealed class MenuDishJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    /// <summary>
    /// Every dish is stored with the same name, category and base price; only its venue prices
    /// differ.
    /// </summary>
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
        // An empty venue price object means the dish is sold at every venue.
        await StoreDishAsync(owner, "dish-1", []);
        await StoreDishAsync(owner, "dish-2", new JsonObject { ["loc-1"] = 12.5 });
        var last = new Dictionary<string, double> { ["loc-1"] = 12.5 };

        // The confirm delegate counts each call and always agrees. The count left at 1 below shows
        // that this call did not ask.
        Assert.StartsWith("Sold at every venue: nothing was taken out",
            await MenuDishJobs.ToggleVenueAsync(host, "dish-1", "cat-1", new Dictionary<string, double>(), "loc-1", () => ++asked > 0));
        // The venue is the dish's last one, and the refusal keeps it; no signal is written in
        // either of these two cases.
        Assert.Equal("Kept at this venue", await MenuDishJobs.ToggleVenueAsync(host, "dish-2", "cat-1", last, "loc-1", () => false));
        Assert.Empty(await _rig.SignalsAsync($"users/{owner}/menu-items/"));

        // When confirmed, the last venue is removed and the written locationPrices is empty, which
        // means every venue again.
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
        // The photo bucket is created first, because the upload writes the original there under
        // the owner's menu-photos folder.
        await _rig.Auth.CreateBucketAsync(images.PhotoBucket);
        var dish = new DishSummary("dish-1", "Borscht", new Dictionary<string, string>());

        var saved = await MenuDishJobs.UploadPhotoAsync(images, new MenuRepository(_rig.Env), "cat-1", dish,
            Encoding.UTF8.GetBytes("photo bytes"), ".jpg");

        Assert.True(saved.Success);
        Assert.Equal("photo bytes", await _rig.Owner.Storage.DownloadTextAsync(images.PhotoBucket, $"users/{owner}/menu-photos/dish-1/original.jpg"));
        var updates = Assert.Single(await _rig.SignalsAsync($"users/{owner}/menu-items/")).Body["updates"]!;
        Assert.Equal("menu-photos/dish-1/original.jpg", updates["imagePath"]!.GetValue<string>());
        // The version is derived at upload time and only checked to be positive. The count of 1
        // reflects this single photo.
        Assert.True(updates["imageVersion"]!.GetValue<long>() > 0);
        Assert.Equal(1, updates["imageCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task A_dish_is_made_edited_and_given_a_unit_and_a_barcode_and_read_back()
    {
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase));
        var menu = new MenuRepository(_rig.Env);
        Assert.True((await menu.CreateCategoryAsync("soups", "Soups", null, 0)).Success);
        await pipeline.DrainAsync();
        // Each call drains the pipeline and loads categories through a snapshot callback. The last
        // snapshot is the freshest, and the category is picked from it by id.
        async Task<CategorySummary> SoupsAsync()
        {
            await pipeline.DrainAsync();
            Assert.Empty(pipeline.Refused);
            var read = new List<Snapshot<IReadOnlyList<CategorySummary>>>();
            await menu.LoadCategoriesAsync(read.Add);
            return read.Last().Value.Single(c => c.Id == "soups");
        }

        // A blank name is rejected before anything is written.
        Assert.Equal("Enter a name", (await MenuDishJobs.CreateDishAsync(menu, await SoupsAsync(), " ", 5, _rig.Env.NowIso(), "en")).Error);
        Assert.True((await MenuDishJobs.CreateDishAsync(menu, await SoupsAsync(), "Borscht", 12.5, _rig.Env.NowIso(), "en")).Success);
        var made = Assert.Single((await SoupsAsync()).Items);
        Assert.Equal(("Borscht", 12.5), (made.Name, made.Price));

        Assert.True((await MenuDishJobs.EditDishAsync(menu, "soups", made, "Red borscht", "Beet soup", 13, _rig.Env.NowIso(), "en")).Success);
        await SoupsAsync();
        var edited = await menu.LoadDishAsync(made.Id, null);
        Assert.Equal(("Red borscht", "Beet soup", 13.0, "soups"), (edited.Name, edited.Description, edited.Price, edited.CategoryId));
        // The same name and description with no price is an edit that changes nothing, so it is
        // refused with an error.
        Assert.Equal("No changes", (await MenuDishJobs.EditDishAsync(menu, "soups", made, "Red borscht", "Beet soup", null, _rig.Env.NowIso(), "en")).Error);

        // The unit must come from the listed set, and a rejected save writes no product
        // attributes.
        Assert.Equal("Unit: one of g, kg, ml, l, pcs", (await MenuDishJobs.SaveStockAsync(menu, made, new DishProductAttrs("box"))).Error);
        Assert.Null(await menu.LoadDishProductAttrsAsync(made.Id));
        Assert.True((await MenuDishJobs.SaveStockAsync(menu, made, new DishProductAttrs("kg", MinQty: 2, Barcode: "4600000000017"))).Success);
        // The saved attributes read back with the minimum quantity of 2, no third field and the
        // barcode.
        Assert.Equal(new DishProductAttrs("kg", 2, null, "4600000000017"), await menu.LoadDishProductAttrsAsync(made.Id));
    }

    [Fact]
    public async Task A_dish_saved_while_uncategorised_stays_uncategorised()
    {
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase));
        var menu = new MenuRepository(_rig.Env);
        // A dish made with no category id is read back under a single category bucket. Editing it
        // through that bucket must not give it that bucket's id.
        Assert.True((await menu.CreateDishAsync(null, null, new JsonObject { ["id"] = "borscht", ["name"] = "Borscht" })).Success);
        await pipeline.DrainAsync();
        var read = new List<Snapshot<IReadOnlyList<CategorySummary>>>();
        await menu.LoadCategoriesAsync(read.Add);
        var bucket = Assert.Single(read.Last().Value);

        // The empty description and null price mean only the name changes.
        Assert.True((await MenuDishJobs.EditDishAsync(menu, bucket.Id, bucket.Items[0], "Red borscht", "", null, _rig.Env.NowIso(), "en")).Success);
        await pipeline.DrainAsync();
        Assert.Empty(pipeline.Refused);
        var saved = await menu.LoadDishAsync("borscht", null);
        Assert.Equal(("Red borscht", null), (saved.Name, saved.CategoryId));
    }

    [Fact]
    public async Task A_dish_and_a_category_moved_up_read_back_in_their_new_order()
    {
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase));
        var menu = new MenuRepository(_rig.Env);
        Assert.True((await menu.CreateCategoryAsync("soups", "Soups", null, 0)).Success);
        Assert.True((await menu.CreateCategoryAsync("mains", "Mains", null, 1)).Success);
        Assert.True((await menu.CreateDishAsync("soups", "Soups", new JsonObject { ["id"] = "borscht", ["name"] = "Borscht" })).Success);
        Assert.True((await menu.CreateDishAsync("soups", "Soups", new JsonObject { ["id"] = "kharcho", ["name"] = "Kharcho" })).Success);
        async Task<IReadOnlyList<CategorySummary>> MenuAsync()
        {
            await pipeline.DrainAsync();
            Assert.Empty(pipeline.Refused);
            var read = new List<Snapshot<IReadOnlyList<CategorySummary>>>();
            await menu.LoadCategoriesAsync(read.Add);
            return read.Last().Value;
        }
        var before = await MenuAsync();
        Assert.Equal(["Borscht", "Kharcho"], before[0].Items.Select(d => d.Name));

        // The first of its list stays; the second moves up, the list numbered in its new order.
        Assert.Null(await MenuDishJobs.DishUpAsync(menu, before[0], before[0].Items[0]));
        Assert.True((await MenuDishJobs.DishUpAsync(menu, before[0], before[0].Items[1]))!.Success);
        // Moving Mains up swaps it with Soups, and the list is renumbered in that order.
        Assert.True((await MenuDishJobs.CategoryUpAsync(menu, before, before[1]))!.Success);
        var after = await MenuAsync();
        Assert.Equal(["Mains", "Soups"], after.Select(c => c.Name));
        Assert.Equal(["Kharcho", "Borscht"], after[1].Items.Select(d => d.Name));
    }

    [Fact]
    public async Task A_dish_put_in_a_custom_menu_reads_back_in_it_and_is_taken_out_again()
    {
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase));
        var menu = new MenuRepository(_rig.Env);
        async Task<IReadOnlyList<CustomMenu>> MenusAsync()
        {
            await pipeline.DrainAsync();
            Assert.Empty(pipeline.Refused);
            var read = new List<Snapshot<IReadOnlyList<CustomMenu>>>();
            await menu.LoadCustomMenusAsync(read.Add);
            return read.Last().Value;
        }
        // An empty profile means no custom menus exist, so the first toggle creates Lunch with the
        // dish in it.
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, MenuRepository.ProfileKey(await _rig.OwnerIdAsync()), "{}");

        Assert.Equal("In Lunch", await MenuDishJobs.ToggleCustomMenuAsync(menu, "Lunch", "borscht", "en"));
        Assert.Equal(["borscht"], Assert.Single(await MenusAsync(), m => m.Name == "Lunch").ItemIds);
        // A second toggle of the same dish removes it. The menu itself stays, now holding no
        // items.
        Assert.Equal("Taken out of Lunch", await MenuDishJobs.ToggleCustomMenuAsync(menu, "Lunch", "borscht", "en"));
        Assert.Empty(Assert.Single(await MenusAsync()).ItemIds);
    }
}
