/*
 * Exercises SignInFlow over AuthServicesSignInBackend against the AuthRig's signed-in owner, one
 * test per sign-in path: a login code issued from the owner's session, a device code the owner
 * approves, and a social sign-in finished from its browser callback. Each path is judged by the
 * SignedIn event the flow raises and by the session the signing-in device then holds. One further
 * test checks that InstallIdStore keeps its id in a file under a bare name.
 */
using Garvora.Auth.Account;
using Garvora.Auth.Login;
using Garvora.Auth.Screens;
using Garvora.Auth.Social;
using Garvora.Business.Data;
using Garvora.Business.Devices;
using Garvora.Core.Config;
using Garvora.Core.Platform;

namespace Garvora.Tests.Auth;

/// <summary>
/// The shared collection keeps these tests from running in parallel with the other auth-backed
/// classes that use the same rig.
/// </summary>
[Collection(AuthCollection.Name)]
public sealed class SignInPathsTests
{
    [Fact]
    public async Task ALoginCodeFromTheOwnersSessionSignsInASecondDeviceOnce()
    {
        await using var rig = await AuthRig.StartAsync();
        var owner = await rig.OwnerAsync();
        // The owner's current ID token must exist at this point, hence the null-forgiving
        // operator; the issued code is what the second device redeems.
        var issued = await WebHandoff.IssueAsync(owner.Http, Brands.Default.ApiBase,
            (await owner.Sessions.CurrentIdTokenAsync())!, null);
        // A fresh memory secret store means the device starts with no session, so any session it
        // holds afterwards came from the code.
        var device = rig.Create(new MemorySecretStore(), "till");
        var flow = new SignInFlow(new AuthServicesSignInBackend(device));
        SignedInEvent? signedIn = null;
        flow.SignedIn += e => signedIn = e;
        // The code arrives inside the admin web login URL, as a scanned link would carry it, so
        // the flow has to take it from the query string.
        var scanned = $"{Brands.Default.AdminWebBase}/en/login?code={issued.Code}";

        await flow.LoginWithCodeAsync(scanned, "");

        Assert.Equal(new SignedInEvent(SignInVia.Code, Brands.Default), signedIn);
        Assert.Equal(AuthRig.Email, (await device.Sessions.CurrentQrSessionAsync())!.Email);
        // Redeeming the same scanned link a second time is refused with CodeExpired, so a code
        // signs in only once.
        await flow.LoginWithCodeAsync(scanned, "");
        Assert.Equal(SignInMessageKind.CodeExpired, flow.Message.Kind);
    }

    [Fact]
    public async Task ADeviceCodePairingIsPolledUntilTheOwnerApprovesIt()
    {
        await using var rig = await AuthRig.StartAsync();
        var owner = await rig.OwnerAsync();
        var kiosk = rig.Create(new MemorySecretStore(), "kiosk");
        // The last argument is the wait the flow awaits, here a 50 ms delay that still honours
        // cancellation, which keeps repeated polls short.
        var flow = new SignInFlow(new AuthServicesSignInBackend(kiosk, deviceName: "Kiosk"), SignInOptions.DeviceCodeOnly,
            (_, ct) => Task.Delay(50, ct));
        var signedIn = new TaskCompletionSource<SignedInEvent>();
        flow.SignedIn += e => signedIn.TrySetResult(e);

        // Not awaited yet: polling runs on while the test waits for Pairing to be set and approves
        // the code as the owner.
        var pairing = flow.StartDeviceCodeAsync("en");
        while (flow.Pairing is null) await Task.Delay(20);
        Assert.Equal(DeviceCodeState.WaitingForApproval, flow.DeviceCode);
        // The owner scans the code in the back office's codes tab and approves it as a till.
        var approval = new DeviceApproval(new ConnectApi(new SessionBusinessTransport(owner.Http, owner.Sessions.Storage),
            () => owner.Sessions.Brand, owner.Sessions.CurrentIdTokenAsync));
        // The owner approves the user code the kiosk displays; approving it AsDevice is what the
        // later asserts expect, a device-staff sign-in with restricted navigation.
        Assert.Equal(DeviceApproval.AsDevice, (await approval.ApproveAsync(flow.Pairing.UserCodeDisplay, DeviceApproval.AsDevice, null)).As);
        // The pairing task ends once polling sees the approval.
        await pairing;

        var e = await signedIn.Task;
        Assert.Equal(SignInVia.DeviceCode, e.Via);
        Assert.True(e.Device!.IsDeviceStaff);
        var session = await kiosk.Sessions.CurrentQrSessionAsync();
        Assert.Equal(AuthRig.Email, session!.Email);
        Assert.True(session.RestrictNavigation);
    }

    [Fact]
    public void AnInstallIdKeptUnderABareFileNameIsWrittenAndReadBack()
    {
        // A random bare name with no folder puts the file in the working directory; the finally
        // removes it even when the assert fails.
        var name = $"install-id-{Guid.NewGuid():N}";
        // Two separate store instances must agree, so the first Get has to persist the id and the
        // second read the same value back.
        try { Assert.Equal(new InstallIdStore(name).Get(), new InstallIdStore(name).Get()); }
        finally { File.Delete(name); }
    }

    [Fact]
    public async Task ASocialSignInStartedInTheBrowserFinishesFromItsCallback()
    {
        await using var rig = await AuthRig.StartAsync();
        var auth = rig.Create();
        var flow = new SignInFlow(new AuthServicesSignInBackend(auth), SignInOptions.Owner);
        SignedInEvent? signedIn = null;
        flow.SignedIn += e => signedIn = e;
        // The selected brand decides where the sign-in lands, checked at the end as GarvoraRu on
        // circuit Yc.
        await flow.SelectBrandAsync(Brands.GarvoraRu.Domain);

        // In Web mode nothing signs in yet: the flow shows the SocialInBrowser notice and records
        // the pending provider.
        await flow.StartSocialAsync(new SocialMethod(SocialProvider.Yandex, SocialMode.Web));
        Assert.Equal(SignInNotice.SocialInBrowser, flow.Notice);
        Assert.Equal(SocialProvider.Yandex, auth.Social.PendingProvider);
        // The browser: the provider's page sends it back to the app's redirect URI.
        using var browser = rig.Http(redirects: false);
        var consent = await browser.GetAsync(Assert.Single(rig.Opened) + "&email=new.owner@example.com");
        await flow.CompleteSocialAsync(consent.Headers.Location!.ToString());

        Assert.Equal(new SignedInEvent(SignInVia.Social, Brands.GarvoraRu, SocialProvider.Yandex, IsNewAccount: true), signedIn);
        Assert.Equal(BrandCircuit.Yc, auth.Sessions.CurrentCircuit);
        // Completing the sign-in clears the pending provider.
        Assert.Null(auth.Social.PendingProvider);
    }
}
