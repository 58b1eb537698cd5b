using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Social;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Courier.Core;
using Garvora.Delivery.Tracking;
using Garvora.OrderPipeline.Stub;
using Garvora.Orders.Signals;
using Garvora.Osrm.Stub;
using Garvora.Platform.Stub;
using Garvora.Sync;
using Garvora.Tests.Auth;
using Microsoft.AspNetCore.Builder;

namespace Garvora.Tests.Courier;

/// <summary>
/// A signed-in courier as the program composes one: the auth rig (moto's Cognito and S3, the
/// backend stand-in), the shared sync runtime over the session's storage and transport, the order
/// pipeline stand-in running on the orders bucket, and <see cref="CourierControllerFactory.Create"/>
/// with the GPS stand-in the test moves and the OSRM stand-in. The venue places and changes orders as
/// order signals through 026's <see cref="OrderActionsRepository"/>, as its own apps write them.
/// </summary>
public sealed class CourierRig : IAsyncDisposable
{
    public const string Domain = "LOC1";
    private readonly AuthRig _auth;
    private readonly WebApplication _osrm;
    private readonly IAsyncDisposable _pipeline;
    private readonly OrderActionsRepository _venue;
    private readonly HashSet<string> _placed = [];

    public AuthServices Services { get; }
    public SyncRuntime Sync { get; }
    public CourierComposition Composition { get; }
    public GpsStub Gps { get; }
    public Uri BackendUrl => _auth.BackendUrl;
    public CourierController Controller => Composition.Controller;
    public OrderPipelineStub Pipeline { get; }

    private CourierRig(AuthRig auth, WebApplication osrm, AuthServices services, SyncRuntime sync,
        CourierComposition composition, GpsStub gps, OrderPipelineStub pipeline)
    {
        (_auth, _osrm, Services, Sync, Composition, Gps, Pipeline) = (auth, osrm, services, sync, composition, gps, pipeline);
        _pipeline = pipeline.Start();
        _venue = new OrderActionsRepository(services.Storage, () => services.Sessions.Brand.OrdersBucket);
    }

    public static async Task<CourierRig> StartAsync()
    {
        var auth = await AuthRig.StartAsync();
        try
        {
            await auth.CreateBucketAsync(Brands.Default.OrdersBucket);
            await auth.CreateBucketAsync(Brands.Default.DataBucket);
            var layout = new AppDataLayout(Path.Combine(auth.Root, "courier"));
            var services = AuthServices.Create(auth.Secrets, layout, new SocialAppConfig("owner", "garvora"), _ => true, http: auth.Http());
            await services.Gateway.SignInAsync(AuthRig.Email, AuthRig.Password);
            var sync = new SyncRuntime("courier", layout, services.Storage, services.Sessions, "1.0", http: auth.Http());
            await sync.StartAsync();
            var brand = services.Sessions.Brand;
            var pipeline = new OrderPipelineStub(auth.Http(), new Uri("https://s3.amazonaws.com/"), brand.OrdersBucket, brand.DataBucket,
                (await services.Sessions.CurrentOwnerIdAsync())!, new Uri(brand.ApiBase));
            var (osrm, osrmUrl) = await OsrmStub.StartAsync();
            var gps = new GpsStub();
            var composition = CourierControllerFactory.Create(services, sync, new CourierPlatform
            {
                Location = gps,
                Bus = new CourierLocationBus(),
                RouteHttp = new HttpClient(new Redirect(osrmUrl)),
            });
            var rig = new CourierRig(auth, osrm, services, sync, composition, gps, pipeline);
            await rig.Controller.OnSignedInAsync();
            return rig;
        }
        catch
        {
            // A rig that did not come up leaves no moto or stand-in behind.
            await auth.DisposeAsync();
            throw;
        }
    }

    /// <summary>The venue places (or changes) a delivery order of location loc1, and the pipeline applies it.</summary>
    public async Task PlaceOrderAsync(string orderId, double lat, double lng, string status = "ready", JsonObject? courier = null,
        (string Method, string Status)? payment = null)
    {
        var order = new JsonObject
        {
            ["orderNumber"] = 7, ["locationId"] = "loc1", ["status"] = status, ["orderType"] = "delivery",
            ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"), ["currency"] = "GEL",
            ["paymentMethod"] = payment?.Method ?? "online", ["paymentStatus"] = payment?.Status ?? "paid",
            ["customer"] = new JsonObject { ["name"] = "Nino", ["phone"] = "+995 555 12-34-56" },
            ["delivery"] = new JsonObject { ["address"] = "Rustaveli Ave 12", ["lat"] = lat, ["lng"] = lng, ["fee"] = 3 },
        };
        if (courier is not null) order["courier"] = courier;
        var written = _placed.Add(orderId)
            ? await _venue.CreateOrderAsync(Domain, orderId, order, "loc1")
            : await _venue.UpdateOrderFieldsAsync(Domain, orderId, order);
        Assert.True(written.Success, written.Error);
        await Pipeline.DrainAsync();
    }

    /// <summary>The order's canon as the pipeline keeps it now.</summary>
    public async Task<JsonObject> CanonAsync(string orderId) => (JsonObject)JsonNode.Parse(await Services.Storage.DownloadTextAsync(
        Services.Sessions.Brand.OrdersBucket, $"{Domain}/{orderId.ToUpperInvariant()}.order.json"))!;

    /// <summary>Refreshes the controller until it lists every one of <paramref name="orderIds"/>.</summary>
    public Task<CourierUiState> ListedAsync(params string[] orderIds)
    {
        Controller.Refresh();
        return UntilAsync(s => orderIds.All(id => s.OrderById(id) is not null));
    }

    /// <summary>The courier takes the listed order and, when asked, picks it up; each write confirmed.</summary>
    public async Task<CourierUiState> InHandAsync(string orderId, bool pickedUp)
    {
        Controller.TakeOrder(Controller.Ui.OrderById(orderId)!);
        var ui = await UntilAsync(s => s.OrderById(orderId) is { CourierSub: not null } && s.PendingActions.Count == 0);
        if (!pickedUp) return ui;
        Controller.MarkPickedUp(ui.OrderById(orderId)!);
        return await UntilAsync(s => s.OrderById(orderId) is { PickedUpAt: not null } && s.PendingActions.Count == 0);
    }

    /// <summary>Waits until the controller's state passes <paramref name="done"/>, refreshing it now and then.</summary>
    public async Task<CourierUiState> UntilAsync(Func<CourierUiState, bool> done, int timeoutMs = 20_000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var ui = Controller.Ui;
            if (done(ui)) return ui;
            if (DateTime.UtcNow > until) throw new TimeoutException("courier state never matched");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Composition.DisposeAsync();
        await _pipeline.DisposeAsync();
        Sync.Dispose();
        await _osrm.DisposeAsync();
        await _auth.DisposeAsync();
    }

    /// <summary>Sends the OSRM host's requests to the OSRM stand-in.</summary>
    private sealed class Redirect(Uri osrm) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var named = request.RequestUri!;
            if (named.Host != "router.project-osrm.org") throw new HttpRequestException("no loopback for " + named.Host);
            request.RequestUri = new UriBuilder(named) { Scheme = osrm.Scheme, Host = osrm.Host, Port = osrm.Port }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}
