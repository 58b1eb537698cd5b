/*
 * Issues a kitchen-display login code through LoginCodesRepository and reads the written change
 * file back from the owner's area. The tab's access check is passed in as a delegate built from
 * the env's session, rather than read by the repository itself.
 */
using Garvora.Business.Codes;
using Garvora.Business.Devices;
using Garvora.Business.Data;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class DevicesAndPushJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    /// <summary>The codes tab's access rule, over the session it is given: login codes are the owner's.</summary>
    private static Func<CancellationToken, Task<LoginCodesAccess>> TabAccess(BusinessEnv env) => async ct =>
        await env.Sessions.CurrentOwnerIdAsync(ct) == await env.Sessions.CurrentUserSubAsync(ct) ? LoginCodesAccess.Allowed : LoginCodesAccess.OwnerOnly;

    [Fact]
    public async Task A_device_login_code_is_issued_by_the_owner()
    {
        var env = _rig.Env;
        var codes = new LoginCodesRepository(env, new ClientCodesRepository(env), TabAccess(env));
        var device = new NewDeviceCode("Kitchen screen", DeviceTarget.KitchenDisplay, ["loc-1"], null, "1234",
            new HashSet<string>(DeviceTarget.KitchenDisplay.DefaultOn));
        var (id, result) = await codes.CreateDeviceAsync(device, new HashSet<string>());
        Assert.True(result.Success, result.Error);

        var owner = await _rig.OwnerIdAsync();
        // The create lands as one object ending .codes.json under the owner's prefix. Its changes
        // object parses to exactly the issued code.
        var written = Assert.Single(await _rig.ObjectsAsync($"users/{owner}/", k => k.EndsWith(".codes.json")));
        var issued = LoginCodesCodec.Parse(written.Body["changes"]!.AsObject(), null, true);
        var code = Assert.Single(issued);
        Assert.Equal(id, code.Id);
        Assert.Equal("Kitchen screen", code.Name);
    }
}
