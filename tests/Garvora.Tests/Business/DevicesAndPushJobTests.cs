using Garvora.Business.Codes;
using Garvora.Business.Devices;
using Garvora.Business.Notify;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class DevicesAndPushJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_device_login_code_is_issued_and_a_refused_caller_writes_nothing()
    {
        var env = _rig.Env;
        var codes = new LoginCodesRepository(env, new ClientCodesRepository(env), _ => Task.FromResult(LoginCodesAccess.Allowed));
        var device = new NewDeviceCode("Kitchen screen", DeviceTarget.KitchenDisplay, ["loc-1"], null, "1234",
            new HashSet<string>(DeviceTarget.KitchenDisplay.DefaultOn));
        var (id, result) = await codes.CreateDeviceAsync(device, new HashSet<string>());
        Assert.True(result.Success, result.Error);

        var owner = await _rig.OwnerIdAsync();
        var written = Assert.Single(await _rig.ObjectsAsync($"users/{owner}/", k => k.EndsWith(".codes.json")));
        var issued = LoginCodesCodec.Parse(written.Body["changes"]!.AsObject(), null, true);
        var code = Assert.Single(issued);
        Assert.Equal(id, code.Id);
        Assert.Equal("Kitchen screen", code.Name);

        var refused = new LoginCodesRepository(env, new ClientCodesRepository(env), _ => Task.FromResult(LoginCodesAccess.OwnerOnly));
        await Assert.ThrowsAnyAsync<Exception>(() => refused.CreateDeviceAsync(device, new HashSet<string>()));
        Assert.Single(await _rig.ObjectsAsync($"users/{owner}/", k => k.EndsWith(".codes.json")));
    }

    [Fact]
    public void A_new_order_push_is_presented_once_and_opens_the_order()
    {
        var wire = BusinessPush.FromOrderAlert("ord-7", 42, "loc-1", itemCount: 3, totalAmount: 27.5);
        var notice = PushPresenter.Present(wire, new NotifyLabels());
        Assert.NotNull(notice);
        Assert.Equal(PushKind.Order, notice.Kind);
        Assert.Contains("42", notice.Title);
        Assert.Equal("ord-7", notice.TargetId);

        var ledger = new PresentedNotices();
        Assert.True(ledger.TryAdd(BusinessPush.DedupKey(wire["type"], notice)));
        Assert.False(ledger.TryAdd(BusinessPush.DedupKey(wire["type"], notice)));
        Assert.Null(PushPresenter.Present(new Dictionary<string, string> { ["type"] = "agent:disabled" }, new NotifyLabels()));
    }
}
