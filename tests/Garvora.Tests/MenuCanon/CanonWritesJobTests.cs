/*
 * Drives menu writes through the back office's repository and through the voice assistant, then
 * checks that each dish reads back the same on the back office's category list and on the till's
 * published menu. InitializeAsync signs up a new owner and keeps the returned venue id,
 * upper-cased, as the domain the till's menu is fetched under. It also builds the order pipeline
 * stub over the brand's orders and data buckets and creates the "soups" category. Each test then
 * writes, calls DrainAsync so the stub applies the queued signals, and reads back through
 * TillDishAsync or the back office's LoadCategoriesAsync.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Account;
using Garvora.Business.Menu;
using Garvora.OrderPipeline.Stub;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;
using Garvora.Tests.Voice;
using Garvora.Voice;
using BackOfficeMenu = Garvora.Business.Menu.MenuRepository;
using TillMenu = Garvora.Pos.Data.MenuRepository;

namespace Garvora.Tests.MenuCanon;

/// <summary>Menu writes of the back office (015's repositories and its voice assistant, as the start composes them)
/// that the cloud's canon (the order pipeline stand-in on moto's S3) applies, read back by the back office's menu and
/// the till's menu at the new owner's first venue.</summary>
[Collection(AuthCollection.Name)]
public sealed class CanonWritesJobTests : IAsyncLifetime
{
    /// <summary>
    /// _pipeline and _domain are assigned only in InitializeAsync, so each test can use them but
    /// nothing may read them before setup has run.
    /// </summary>
    private readonly BusinessRig _rig = new();
    private OrderPipelineStub _pipeline = null!;
    private string _domain = "";
    public async Task InitializeAsync()
    {
        await _rig.InitializeAsync();
        var signup = await new AccountBootstrapClient(_rig.Owner.Http).StartAsync(_rig.Brand, (await _rig.Owner.Sessions.CurrentIdTokenAsync())!,
            new BootstrapInput("Cafe Nord", "DE", "cafe", "en-US", "Europe/Berlin", OwnerProducts.Business), "signup-1");
        // A signup that does not complete throws with the reply's text, so setup fails showing
        // why; the completed reply's location id, upper-cased, is the till's menu domain.
        _domain = (signup as BootstrapReply.Completed ?? throw new Exception(signup.ToString())).LocationId.ToUpperInvariant();
        _pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase));
        // The category exists before any test runs, so every dish write below targets "soups" and
        // every till read finds a "Soups" category.
        Assert.True((await new BackOfficeMenu(_rig.Env).CreateCategoryAsync("soups", "Soups", null, 1)).Success);
    }
    public Task DisposeAsync() => _rig.DisposeAsync();

    /// <summary>
    /// Expects exactly one item in the till's Soups category, so an extra or missing dish fails
    /// here; the null-forgiving operator turns an absent menu into a NullReferenceException rather
    /// than an assertion.
    /// </summary>
    private async Task<Garvora.Orders.Hall.CdnMenuItem> TillDishAsync() =>
        Assert.Single((await new TillMenu(_rig.Owner.Storage, _rig.Owner.Sessions).FetchMenuOrNullAsync(_domain, "en"))!
            .Categories.Single(c => c.Name == "Soups").Items);

    private async Task<VoiceSession> VoiceAsync()
    {
        // Draining first makes the stub apply the category and any earlier dish writes, so the
        // assistant's menu refresh below can see them.
        await _pipeline.DrainAsync();
        var host = new VoiceHost(_rig);
        host.Admin.RefreshMenu();
        // Polls at most 250 times at 20 ms, about five seconds, for the refreshed categories; if
        // none arrive the loop just ends and the session starts over an empty menu.
        for (var i = 0; host.Admin.Categories.Count == 0 && i < 250; i++) await Task.Delay(20);
        return host.Session(out _);
    }

    [Fact]
    public async Task A_dish_the_voice_assistant_adds_gets_its_id_and_is_on_both_menus()
    {
        var session = await VoiceAsync();
        await session.SubmitTextAsync("add Kharcho");
        // The assistant's add is only written once it is confirmed; the drain then applies it, and
        // Refused must stay empty.
        await session.ConfirmAsync();
        await _pipeline.DrainAsync();
        Assert.Empty(_pipeline.Refused);

        var read = new List<Garvora.Business.Data.Snapshot<IReadOnlyList<CategorySummary>>>();
        await new BackOfficeMenu(_rig.Env).LoadCategoriesAsync(read.Add);
        // The dish id comes from the write, not from the test, so the till's item is matched
        // against the id the back office reads back.
        var dish = Assert.Single(read.Last().Value.Single(c => c.Id == "soups").Items);
        Assert.Equal("Kharcho", dish.Name);
        Assert.Equal((dish.Id, "Kharcho"), ((await TillDishAsync()).Id, (await TillDishAsync()).Name));
    }

    [Fact]
    public async Task A_dish_given_unit_kg_in_the_back_office_is_sold_by_weight_at_the_till()
    {
        var menu = new BackOfficeMenu(_rig.Env);
        Assert.True((await menu.CreateDishAsync("soups", "Soups", new JsonObject { ["id"] = "cheese", ["name"] = "Cheese", ["price"] = 20 })).Success);
        await _pipeline.DrainAsync();
        // Before a unit is set the till's item carries no sold-by-weight value at all (null), not
        // false.
        Assert.Null((await TillDishAsync()).SoldByWeight);

        await menu.SaveDishProductAsync("cheese", "Cheese", new Dictionary<string, string>(), new DishProductAttrs("kg"), trackStock: true);
        await _pipeline.DrainAsync();
        Assert.True((await TillDishAsync()).SoldByWeight);
    }

    [Fact]
    public async Task A_price_said_back_with_its_code_is_the_tills_price()
    {
        Assert.True((await new BackOfficeMenu(_rig.Env).CreateDishAsync("soups", "Soups",
            new JsonObject { ["id"] = "kharcho", ["name"] = "Kharcho", ["price"] = 8 })).Success);
        var session = await VoiceAsync();
        await session.SubmitTextAsync("set the price of Kharcho to 9.5");
        // The preview's confirm code is turned into command text and submitted as a second
        // utterance; the first utterance must leave a command with a preview, or the
        // null-forgiving access throws.
        await session.SubmitTextAsync(AssistantConfirmCode.ConfirmCommand(session.State.Command!.Preview!.ConfirmCode)!);
        Assert.False(session.State.IsError, session.State.Message);

        // No DrainAsync runs after the confirm, so the till's price of 9.5 has to be readable as
        // soon as the confirmed command has returned.
        Assert.Equal(9.5, (await TillDishAsync()).Price);
    }
}
