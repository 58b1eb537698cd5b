using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Account;
using Garvora.Auth.Login;
using Garvora.Auth.Screens;
using Garvora.Auth.Social;
using Garvora.Business.Data;
using Garvora.Business.Locations;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.OrderPipeline.Stub;
using Garvora.Pos.Taking;
using Garvora.Sync;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;
using BackOfficeMenu = Garvora.Business.Menu.MenuRepository;
using TillMenu = Garvora.Pos.Data.MenuRepository;
using TillVenues = Garvora.Orders.Data.LocationsRepository;

namespace Garvora.Tests.MenuCanon;

/// <summary>The cloud's canon: the owner signs up, makes a venue and a dish in the back office (015's repositories,
/// their signals applied by the order pipeline stand-in on moto's S3), and the till finds the venue and the dish on
/// the venue's public menu at the brand's CDN host.</summary>
[Collection(AuthCollection.Name)]
public sealed class MenuCanonJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task ADishMadeInTheBackOfficeIsOnTheTillsMenuAtANewVenueAndATillStopReachesTheNextRead()
    {
        var owner = await _rig.OwnerIdAsync();
        var signup = await new AccountBootstrapClient(_rig.Owner.Http).StartAsync(_rig.Brand, (await _rig.Owner.Sessions.CurrentIdTokenAsync())!,
            new BootstrapInput("Cafe Nord", "DE", "cafe", "en-US", "Europe/Berlin", OwnerProducts.Business), "signup-1");
        var first = (signup as BootstrapReply.Completed ?? throw new Exception(signup.ToString())).LocationId;
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, owner, new Uri(_rig.Brand.ApiBase));

        var (venue, made) = await new LocationsRepository(_rig.Env).CreateLocationAsync("Nord Harbour", "EUR", "DE");
        Assert.True(made.Success, made.Error);
        var menu = new BackOfficeMenu(_rig.Env);
        Assert.True((await menu.CreateCategoryAsync("soups", "Soups", null, 1)).Success);
        var dish = await menu.CreateDishAsync("soups", "Soups", new JsonObject { ["id"] = "borscht", ["name"] = "Borscht", ["price"] = 12.5 });
        Assert.True(dish.Success, dish.Error);
        await pipeline.DrainAsync();
        Assert.Empty(pipeline.Refused);

        // The till lists both venues and finds the dish on each one's menu.
        var venues = await new TillVenues(_rig.Owner.Storage, _rig.Owner.Sessions).FetchAsync();
        Assert.Equal(["Cafe Nord", "Nord Harbour"], venues.Select(v => v.DisplayName).Order());
        Assert.Equal("EUR", venues.Single(v => v.Id == first).Currency);
        var till = new TillMenu(_rig.Owner.Storage, _rig.Owner.Sessions);
        async Task<Garvora.Orders.Hall.CdnMenuItem> BorschtAt(string id) =>
            Assert.Single((await till.FetchMenuOrNullAsync(venues.Single(v => v.Id == id).S3Prefix, "en"))!.Categories.Single(c => c.Name == "Soups").Items);
        Assert.Equal(12.5, (await BorschtAt(venue)).Price);
        Assert.Equal("Borscht", (await BorschtAt(first)).Name);

        // The back office's own menu, read again, has them.
        var read = new List<Snapshot<IReadOnlyList<Garvora.Business.Menu.CategorySummary>>>();
        await new BackOfficeMenu(_rig.Env).LoadCategoriesAsync(read.Add);
        Assert.Equal("Borscht", Assert.Single(read.Last().Value.Single(c => c.Id == "soups").Items).Name);

        // A stop from the till at the new venue: the next read has the dish stopped there, not at the first venue.
        var stops = new PosItemStopWriter(_rig.Owner.Storage, () => _rig.Brand.DataBucket, _ => Task.FromResult(owner), () => true);
        Assert.Equal(PosStopWrite.Accepted, (await stops.SetAsync("borscht", "soups", venue, PosStopMode.Stop, "UTC")).Result);
        await pipeline.DrainAsync();
        Assert.True((await BorschtAt(venue)).Stoplist);
        Assert.False((await BorschtAt(first)).Stoplist);
    }

    [Fact]
    public async Task OnTheYandexCloudCircuitADishsNewPriceReachesTheTillsMenu()
    {
        // An owner signed in with Yandex on the Yandex Cloud brand, whose company has its first venue.
        var yc = _rig.Auth.Create(new MemorySecretStore(), "yc-owner");
        var flow = new SignInFlow(new AuthServicesSignInBackend(yc), SignInOptions.Owner);
        await flow.SelectBrandAsync(Brands.GarvoraRu.Domain);
        await flow.StartSocialAsync(new SocialMethod(SocialProvider.Yandex, SocialMode.Web));
        using (var browser = _rig.Auth.Http(redirects: false))
            await flow.CompleteSocialAsync((await browser.GetAsync(_rig.Auth.Opened.Last() + "&email=yc.owner@example.com")).Headers.Location!.ToString());
        foreach (var bucket in new[] { Brands.GarvoraRu.DataBucket, Brands.GarvoraRu.OrdersBucket }) await _rig.Auth.CreateBucketAsync(bucket);
        var signup = await new AccountBootstrapClient(yc.Http).StartAsync(Brands.GarvoraRu, (await yc.Sessions.CurrentIdTokenAsync())!,
            new BootstrapInput("Pelmennaya", "RU", "cafe", "ru-RU", "Europe/Moscow", OwnerProducts.Business), "signup-yc");
        var venue = (signup as BootstrapReply.Completed ?? throw new Xunit.Sdk.XunitException(signup.ToString())).LocationId;
        // A dish of the canon (on this circuit dishes are made in the admin web).
        var owner = (await yc.Sessions.CurrentOwnerIdAsync())!;
        using (var s3 = _rig.Auth.Http())
            (await s3.PutAsync($"https://s3.amazonaws.com/{Brands.GarvoraRu.DataBucket}/users/{owner}/menu-items/pelmeni.menu-item.json",
                new StringContent("""{"id":"pelmeni","name":"Pelmeni","price":300}"""))).EnsureSuccessStatusCode();

        using var sync = new SyncRuntime("business", new AppDataLayout(Path.Combine(_rig.Root, "yc")), yc.Storage, yc.Sessions, http: _rig.Auth.Http());
        var menu = new BackOfficeMenu(new BusinessEnv(yc.Sessions, yc.Storage, sync.Signals, new SessionBusinessTransport(yc.Http, yc.Sessions.Storage)));
        var priced = await menu.SetPriceAsync(null, "pelmeni", 350);
        Assert.True(priced.Success, priced.Error);

        // The venue's domain is its id.
        var published = await new TillMenu(yc.Storage, yc.Sessions).FetchMenuOrNullAsync(venue.ToUpperInvariant(), "ru");
        Assert.Equal(350, Assert.Single(published!.Uncategorized).Price);
    }
}
