/*
 * Rings up shop sales through the shop controller and checks what reaches storage. Each test
 * uploads the owner's menu profile, and sometimes a products file, to the data bucket. It then
 * wires the controller to an order actions repository, a barcode loader and an item loader. The
 * controller must be started before tiles exist. Checkout writes an order signal to the orders
 * bucket, which the pipeline drains into the owner's order list.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Menu;
using Garvora.Business.Shop;
using Garvora.OrderPipeline.Stub;
using Garvora.Orders.Signals;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class ShopJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_sale_is_rung_up_from_tiles_and_scans()
    {
        var owner = await _rig.OwnerIdAsync();
        var data = _rig.Brand.DataBucket;
        // There are two items in the Drinks group. The archived one is left out of the tiles, so
        // exactly one tile remains.
        await _rig.Owner.Storage.UploadTextAsync(data, MenuRepository.ProfileKey(owner), new JsonObject
        {
            ["menu-items"] = new JsonObject
            {
                ["g1"] = new JsonObject { ["type"] = "group", ["id"] = "g1", ["name"] = "Drinks" },
                ["d1"] = new JsonObject { ["type"] = "item", ["id"] = "d1", ["categoryId"] = "g1", ["name"] = "Water", ["price"] = 2.5 },
                ["d2"] = new JsonObject { ["type"] = "item", ["id"] = "d2", ["categoryId"] = "g1", ["name"] = "Juice", ["price"] = 4, ["status"] = "archived" },
            },
        }.ToJsonString());
        // The products file links the item to a barcode; the barcode index loader reads it so that
        // scans can resolve to the item.
        await _rig.Owner.Storage.UploadTextAsync(data, MenuRepository.ProductsKey(owner), new JsonObject
        {
            ["products"] = new JsonObject { ["d1"] = new JsonObject { ["id"] = "d1", ["kind"] = "dish", ["barcode"] = "4860001234567" } },
        }.ToJsonString());

        var menu = new MenuRepository(_rig.Env);
        // The repository takes the orders bucket as a delegate and is given the sync signals. The
        // item loader reads through a shared menu repository, and the language delegate fixes
        // labels to English.
        var shop = new ShopController(new OrderActionsRepository(_rig.Owner.Storage, () => _rig.Brand.OrdersBucket, _rig.Sync.Signals),
            (emit, ct) => ShopCatalog.LoadBarcodeIndexAsync(_rig.Env, emit, ct),
            (emit, ct) => ShopCatalog.LoadItemsAsync(menu, emit, ct), () => "en");
        await shop.StartAsync("loc-1", "cafe");
        var water = Assert.Single(shop.Ui.Tiles);   // the archived dish is no tile

        shop.AddTile(water);
        // The scanned code comes with surrounding spaces and still matches, so the input is
        // trimmed before lookup. An unknown code gives NotFound and changes nothing.
        Assert.IsType<ScanOutcome.Added>(shop.OnScan(" 4860001234567 "));
        Assert.IsType<ScanOutcome.NotFound>(shop.OnScan("123"));
        // The tile and the scan hit the same item, so they merge into one line of quantity 2
        // rather than two lines.
        Assert.Equal(2, Assert.Single(shop.Ui.Lines).Qty);

        var sold = await shop.CheckoutAsync("cash");
        Assert.True(sold!.Success, sold.Error);
        Assert.Empty(shop.Ui.Lines);

        // This pipeline is built without the API base, unlike the ones that file reservations or
        // menu changes.
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket, data, owner);
        await pipeline.DrainAsync();
        Assert.Empty(pipeline.Refused);
        // The pipeline stored the sale: one order in the owner's list, paid in cash, with its one line.
        var list = JsonNode.Parse((await _rig.Owner.Storage.DownloadTextAsync(data, $"users/{owner}/orders.user.json"))!)!.AsObject();
        var row = Assert.Single(list).Value!;
        Assert.Equal(("cash", 1), ((string?)row["pm"], (int?)row["ic"]));
    }

    [Fact]
    public async Task A_cancelled_sale_frees_the_till_and_a_sale_keeps_what_was_rung_up_meanwhile()
    {
        var owner = await _rig.OwnerIdAsync();
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, MenuRepository.ProfileKey(owner), new JsonObject
        {
            ["menu-items"] = new JsonObject
            {
                ["g1"] = new JsonObject { ["type"] = "group", ["id"] = "g1", ["name"] = "Drinks" },
                ["d1"] = new JsonObject { ["type"] = "item", ["id"] = "d1", ["categoryId"] = "g1", ["name"] = "Water", ["price"] = 2.5 },
            },
        }.ToJsonString());
        var menu = new MenuRepository(_rig.Env);
        // There is no signals argument here, and the barcode loader does nothing, so only tiles
        // can add items in this test.
        var shop = new ShopController(new OrderActionsRepository(_rig.Owner.Storage, () => _rig.Brand.OrdersBucket),
            (_, _) => Task.CompletedTask, (emit, ct) => ShopCatalog.LoadItemsAsync(menu, emit, ct), () => "en");
        await shop.StartAsync("loc-1", "cafe");
        var water = Assert.Single(shop.Ui.Tiles);
        shop.AddTile(water);

        // The token is cancelled from the start, so checkout throws. The submitting flag must
        // still be cleared afterwards, or the till would stay locked.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => shop.CheckoutAsync("cash", new CancellationToken(true)));
        Assert.False(shop.Ui.Submitting);

        // A second water is rung up while the sale is being sent: it stays in the cart.
        var rung = false;
        // The handler adds one more tile the first time the UI reports it is submitting. The flag
        // stops further adds, because later change events can arrive while Submitting is still
        // true.
        shop.Changed += ui => { if (ui.Submitting && !rung) { rung = true; shop.AddTile(water); } };
        Assert.True((await shop.CheckoutAsync("cash"))!.Success);
        // Checkout removes only what it sent. The water added during the send is left as a single
        // line with quantity 1.
        Assert.Equal(1, Assert.Single(shop.Ui.Lines).Qty);
    }
}
