using Garvora.Tests.Auth;
using Garvora.Tests.Tsd;
using Garvora.Tsd;
using Garvora.Tsd.Lookup;

namespace Garvora.Tests.TsdUI;

/// <summary>The new-product form as the TSD's CreateProductView builds it for an unknown code.</summary>
[Collection(AuthCollection.Name)]
public sealed class CreateProductFormTests
{
    [Fact]
    public async Task A_product_created_for_an_unknown_code_carries_that_code_and_its_photo_and_needs_a_price()
    {
        await using var rig = await TsdRig.StartAsync();
        var shell = await rig.ShellAsync();
        var env = LookupEnv.For(shell.Context(TsdOperationKind.PriceCheck)!);
        var form = new CreateProductForm(env, "4600000000091", new GlobalHint("Kefir", "Dairy Co", "Dairy", "l"));
        Assert.Equal(("Dairy Co Kefir", "l", "Dairy", "4600000000091"), (form.Name, form.Unit, form.Category, form.Barcode));

        Assert.Null(await form.SaveAsync());
        Assert.True(form.PriceMissing);

        form.Price = "59,90";
        form.Photo = [0xFF, 0xD8, 0xFF, 0xD9];
        var done = await form.SaveAsync();
        Assert.Null(form.Error);
        Assert.Equal("Dairy Co Kefir", done!.Name);
        Assert.Equal(["4600000000091"], done.Barcodes);
        // The photo reached the upload URL before the product was created: the stand-in's product carries its key.
        var photoKey = await rig.Runtime.Api.GetJsonAsync("snapshot", [("userId", rig.OwnerId), ("wh", "main")], o =>
            (string?)o["catalog"]!["products"]!.AsArray().Single(p => (string?)p!["id"] == done.ProductId)!["photoKey"]);
        Assert.NotNull(Assert.IsType<TsdApiResult<string?>.Ok>(photoKey).Value);
    }
}
