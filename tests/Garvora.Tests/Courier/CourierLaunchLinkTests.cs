using Garvora.Courier.Core;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Courier;

[Collection(AuthCollection.Name)]
public sealed class CourierLaunchLinkTests
{
    [Fact]
    public async Task AGarvoraCourierLinkOpensItsOrderOnceTheFeedListsIt()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271);

        Assert.True(rig.Controller.OnLaunchArgs(["--minimized", "\"" + CourierLaunchLink.OrderLink("A1") + "\""]));
        await rig.ListedAsync("A1");
        var ui = await rig.UntilAsync(s => s.DeepLinkEffect is not null);

        var nav = new CourierScreenNav();
        Assert.Null(nav.PresentDeepLink(rig.Controller));
        Assert.Equal("A1", nav.SelectedOrderId);
        Assert.Equal(CourierOverlay.Flow, nav.Overlay(ui, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        Assert.Null(rig.Controller.Ui.DeepLinkEffect);
    }
}
