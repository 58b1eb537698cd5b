/*
 * Covers password sessions through the rig: sign-in, restore, sign-out, a refused wrong password,
 * a claims refresh, and a refresh refused after an admin global sign-out. Each rig.Create() call
 * builds a fresh services instance over the rig's shared storage. It acts as an app restart and
 * sees only what was persisted.
 */
using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.Core.Config;

namespace Garvora.Tests.Auth;

[Collection(AuthCollection.Name)]
public sealed class PasswordSessionTests
{
    [Fact]
    public async Task PasswordSignInThroughTheGatewayRestoresAfterARestartAndSignsOut()
    {
        await using var rig = await AuthRig.StartAsync();
        var auth = rig.Create();

        var outcome = await auth.Gateway.SignInAsync(AuthRig.Email, AuthRig.Password);

        Assert.Equal(Brands.Default, Assert.IsType<SignInOutcome.Success>(outcome).Brand);
        var restarted = rig.Create();
        // Restoring reads the persisted tokens, and the email must come back with them.
        await restarted.Sessions.RestoreAsync();
        Assert.True(await restarted.Sessions.IsSignedInAsync());
        Assert.Equal(AuthRig.Email, await restarted.Sessions.CurrentEmailAsync());

        await restarted.Gateway.SignOutAsync();
        // Sign-out must clear the persisted session too, not only the state of the instance that
        // made it.
        Assert.False(await rig.Create().Sessions.IsSignedInAsync());
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedWithTheInvalidCredentialsMessage()
    {
        await using var rig = await AuthRig.StartAsync();
        var flow = new SignInFlow(new AuthServicesSignInBackend(rig.Create()));
        SignedInEvent? signedIn = null;
        flow.SignedIn += e => signedIn = e;

        await flow.SignInAsync(AuthRig.Email, "Wrong-pass-1");

        Assert.Equal(SignInMessageKind.InvalidCredentials, flow.Message.Kind);
        Assert.Null(signedIn);
    }

    [Fact]
    public async Task ARefreshReplacesTheIdTokenAndKeepsTheSessionsBrand()
    {
        await using var rig = await AuthRig.StartAsync();
        var auth = rig.Create();
        await auth.Gateway.SignInAsync(AuthRig.Email, AuthRig.Password);
        var before = auth.Sessions.Tokens.Load()!;

        // The refresh renews the id token from the stored refresh token, which stays the same, and
        // the session keeps its stored brand domain.
        Assert.True(await auth.Sessions.RefreshClaimsAsync());

        var after = auth.Sessions.Tokens.Load()!;
        Assert.NotEqual(before.IdToken, after.IdToken);
        Assert.Equal(before.RefreshToken, after.RefreshToken);
        Assert.Equal(Brands.Default.Domain, after.BrandDomain);
    }

    [Fact]
    public async Task ARefreshRefusedAfterAGlobalSignOutEndsTheSession()
    {
        await using var rig = await AuthRig.StartAsync();
        var auth = await rig.OwnerAsync();
        await rig.AwsAsync("AWSCognitoIdentityProviderService.AdminUserGlobalSignOut", "cognito-idp",
            new System.Text.Json.Nodes.JsonObject { ["UserPoolId"] = rig.PoolId, ["Username"] = AuthRig.Email });

        // The pool no longer honours the refresh token, so the refresh returns false and the
        // stored session is dropped, as the fresh instance below shows.
        Assert.False(await auth.Sessions.RefreshClaimsAsync());

        Assert.False(await rig.Create().Sessions.IsSignedInAsync());
    }
}
