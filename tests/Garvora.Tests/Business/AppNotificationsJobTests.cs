/*
 * Tests the app's notifications for a signed-in owner: a push installation registered and then
 * removed on sign-out, and order events that arrive on the orders socket and are shown as toasts.
 * The Windows toast and push services are replaced by the small presenter and provider classes
 * here, which only record calls or return fixed values. Events reach the socket in one of two
 * ways: they are posted to the backend's events endpoint, or an order is stored and the pipeline
 * is drained. Tests poll with a ten-second limit because the socket connects in the background.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.App;
using Garvora.Business.Notify;
using Garvora.Core.Net;
using Garvora.OrderPipeline.Stub;
using Garvora.Orders.Signals;
using Garvora.Platform.Notifications;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

/// <summary>The start's notifications (<see cref="AppNotifications"/> over 009's center, installations and socket bridge)
/// on the signed-in owner's socket to the backend stand-in: an order event the cloud fans out becomes one toast.</summary>
[Collection(AuthCollection.Name)]
public sealed class AppNotificationsJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    /// <summary>Windows' toast service, which can't be had here: what it was asked to show.</summary>
    private sealed class Toasts : INotificationPresenter
    {
        /// <summary>
        /// Show locks this list because it may be called from a thread other than the test's.
        /// </summary>
        public readonly List<string> Shown = [];
        public void Show(string toastXml, string tag, string group, DateTimeOffset? expiresAt) { lock (Shown) Shown.Add(toastXml); }
        /// <summary>
        /// Removal records nothing, since the tests only count what was shown.
        /// </summary>
        public void Remove(string tag, string group) { }
    }

    /// <summary>Windows' push service (WNS), which can't be had here: no channel.</summary>
    private sealed class NoWns : IPushProvider
    {
        /// <summary>
        /// Reports itself as WNS but unavailable and with no token, so registration finds no
        /// provider.
        /// </summary>
        public string Id => PushContract.ProviderWns;
        public Task<bool> IsAvailableAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task<string?> TokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
        public Task<bool> RotateAsync(CancellationToken ct = default) => Task.FromResult(false);
    }

    /// <summary>Windows' push service (WNS), which can't be had here: a channel with its token.</summary>
    private sealed class Wns : IPushProvider
    {
        public string Id => PushContract.ProviderWns;
        public Task<bool> IsAvailableAsync(CancellationToken ct = default) => Task.FromResult(true);
        /// <summary>
        /// A fixed channel URL is the token sent with the installation.
        /// </summary>
        public Task<string?> TokenAsync(CancellationToken ct = default) => Task.FromResult<string?>("https://wns.example/channel-1");
        public Task<bool> RotateAsync(CancellationToken ct = default) => Task.FromResult(true);
    }

    /// <summary>What the backend stand-in answered each call to <c>/push/installations</c>.</summary>
    private sealed class PushAnswers() : DelegatingHandler(new HttpClientHandler())
    {
        public readonly List<string> Seen = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only installation calls are recorded, as the method and the answer body, and the
            // response is passed on either way.
            var response = await base.SendAsync(request, ct);
            if (request.RequestUri!.AbsolutePath.StartsWith("/push/installations/", StringComparison.Ordinal))
                Seen.Add($"{request.Method} {await response.Content.ReadAsStringAsync(ct)}");
            return response;
        }
    }

    [Fact]
    public async Task Sign_out_removes_this_installation_from_push_then_clears_the_session()
    {
        var answers = new PushAnswers();
        // This provider gives a channel, so registering must reach the installations endpoint and
        // return Registered.
        await using var notifications = new AppNotifications(_rig.Owner.Sessions, new Toasts(), _ => new Wns(), _rig.Root,
            _rig.Auth.Http(inner: answers), "1", _ => null, "app", null);
        Assert.Equal(PushSyncResult.Registered, await notifications.RegisterAsync());

        // The gateway's sign-out is passed as a callback; the recorded order, PUT then DELETE,
        // shows the installation is removed before the session is cleared.
        await notifications.SignOutAsync(() => _rig.Owner.Gateway.SignOutAsync());
        Assert.Equal(["PUT {\"ok\":true}", "DELETE {\"ok\":true,\"removed\":true}"], answers.Seen);
        Assert.False(await _rig.Owner.Sessions.IsSignedInAsync());
    }

    [Fact]
    public async Task A_new_order_event_on_the_sessions_socket_is_shown_once()
    {
        var sessions = _rig.Owner.Sessions;
        var toasts = new Toasts();
        // The socket URL is the backend URL with the ws scheme and the orders path, given as a
        // function.
        var socket = new GarvoraWebSocketClient(sessions,
            () => new UriBuilder(_rig.Auth.BackendUrl) { Scheme = "ws", Path = "/ws/orders" }.Uri.ToString());
        await using var notifications = new AppNotifications(sessions, toasts, _ => new NoWns(), _rig.Root, _rig.Auth.Http(), "1",
            _ => null, "app", socket);
        var signals = new List<AppNotification>();
        notifications.Center.Signal += n => { lock (signals) signals.Add(n); };
        // With no provider there is no installation, but socket events still reach the center.
        Assert.Equal(PushSyncResult.NoProvider, await notifications.RegisterAsync());

        using var http = _rig.Auth.Http();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await sessions.CurrentIdTokenAsync());
        var data = new JsonObject();
        // Copies the order alert's key-value pairs into the JSON body for order ord-7, number 42,
        // at loc-1.
        foreach (var (key, value) in BusinessPush.FromOrderAlert("ord-7", 42, "loc-1", itemCount: 3, totalAmount: 27.5)) data[key] = value;
        async Task<int> PostAsync(string type, JsonObject body) =>
            (await (await http.PostAsJsonAsync(_rig.Brand.ApiBase + "/orders/events", new JsonObject { ["type"] = type, ["data"] = body.DeepClone() }))
                .Content.ReadFromJsonAsync<JsonObject>())!["delivered"]!.GetValue<int>();
        // The socket connects in the background: the event goes once it is held open.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (await PostAsync(PushPresenter.TypeOrderNew, data) == 0 && DateTime.UtcNow < until) await Task.Delay(100);
        // Once one post has been delivered the socket is open, so the same new-order event is sent
        // again and then an update for the same order.
        await PostAsync(PushPresenter.TypeOrderNew, data);
        await PostAsync("order:updated", new JsonObject { ["orderId"] = "ord-7", ["status"] = "accepted" });
        while (DateTime.UtcNow < until && signals.Count < 2) await Task.Delay(50);
        // A short extra wait lets any late duplicate arrive, so the counts below are final.
        await Task.Delay(200);

        // Worked count: at least two new-order posts and one update yield two signals, so the
        // repeated event id is dropped, and only the new order becomes a toast showing its number
        // 42.
        lock (signals) Assert.Equal(2, signals.Count);
        // The first signal carries the order's collapse key and an event id built from the event
        // type and order id.
        Assert.Equal(("order:ord-7", "live:order:new:ord-7"), (signals[0].CollapseKey, signals[0].EventId));
        var toast = Assert.Single(toasts.Shown);
        Assert.Contains("#42", toast);
    }

    [Fact]
    public async Task A_new_order_the_pipeline_stores_is_shown_as_a_new_order()
    {
        var sessions = _rig.Owner.Sessions;
        var toasts = new Toasts();
        var socket = new GarvoraWebSocketClient(sessions,
            () => new UriBuilder(_rig.Auth.BackendUrl) { Scheme = "ws", Path = "/ws/orders" }.Uri.ToString());
        await using var notifications = new AppNotifications(sessions, toasts, _ => new NoWns(), _rig.Root, _rig.Auth.Http(), "1",
            _ => null, "app", socket);
        // The socket must be connected before the order is stored, or its event could go out with
        // no one listening.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (socket.State != WsState.Connected && DateTime.UtcNow < until) await Task.Delay(50);

        // A guest's order placed as the orders part places one, and the cloud's pipeline storing it.
        var created = await new OrderActionsRepository(_rig.Owner.Storage, () => _rig.Brand.OrdersBucket).CreateOrderAsync("CAFE", "ord-9",
            new JsonObject
            {
                ["orderNumber"] = 57, ["locationId"] = "loc-1", ["status"] = "new", ["totalAmount"] = 18.5,
                ["items"] = new JsonArray(new JsonObject { ["lineId"] = "l1", ["itemName"] = "Soup", ["quantity"] = 1, ["totalPrice"] = 18.5 }),
            }, "loc-1");
        // The error is passed as the message so a failed creation shows why it failed.
        Assert.True(created.Success, created.Error);
        // DrainAsync processes what is stored once instead of running in the background, and the
        // resulting event reaches the socket as a new order.
        await new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket, _rig.Brand.DataBucket,
            await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase)).DrainAsync();
        while (DateTime.UtcNow < until && toasts.Shown.Count == 0) await Task.Delay(50);

        // Exactly one toast, carrying the order number 57 and the total 18.5 from the stored
        // order.
        var toast = Assert.Single(toasts.Shown);
        Assert.Contains("#57", toast);
        Assert.Contains("18.5", toast);
    }
}
