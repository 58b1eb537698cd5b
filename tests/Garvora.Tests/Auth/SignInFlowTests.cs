/*
 * Runs the sign-in screen's flow over the real backend adapter. It covers registration with its
 * form checks and mailed-code confirmation, a password reset, and a password sign-in that stops
 * for an authenticator code. Tests watch the flow's Page, Message and Notice and its SignedIn
 * event, which must fire once the flow is through and not before.
 */
using Garvora.Auth.Screens;
using Garvora.Core.Config;

namespace Garvora.Tests.Auth;

[Collection(AuthCollection.Name)]
public sealed class SignInFlowTests
{
    [Fact]
    public async Task RegistrationChecksTheFormThenConfirmsTheMailedCodeAndSignsIn()
    {
        await using var rig = await AuthRig.StartAsync();
        var flow = new SignInFlow(new AuthServicesSignInBackend(rig.Create()));
        SignedInEvent? signedIn = null;
        flow.SignedIn += e => signedIn = e;
        flow.OpenRegister();

        // Three attempts in order. Mismatched passwords are refused with their own message, and
        // the rig user's email is refused with the detail email_taken. Only a new email with
        // matching passwords moves on to the verify page.
        await flow.RegisterAsync("new@example.com", "Long-pass-1", "Long-pass-2", agreedToTerms: true);
        Assert.Equal(SignInMessageKind.RegisterPasswordMismatch, flow.Message.Kind);
        await flow.RegisterAsync(AuthRig.Email, "Long-pass-1", "Long-pass-1", agreedToTerms: true);
        Assert.Equal((SignInMessageKind.RegisterSignUp, "email_taken"), (flow.Message.Kind, flow.Message.Detail));
        await flow.RegisterAsync("new@example.com", "Long-pass-1", "Long-pass-1", agreedToTerms: true);
        Assert.Equal(SignInPage.RegisterVerify, flow.Page);
        // The rig accepts 123456 as the mailed code; confirming it signs in and raises SignedIn
        // with the default brand.
        await flow.ConfirmRegisterAsync("123456");

        Assert.Equal(new SignedInEvent(SignInVia.Register, Brands.Default), signedIn);
    }

    [Fact]
    public async Task APasswordResetLetsTheNewPasswordSignIn()
    {
        await using var rig = await AuthRig.StartAsync();
        var flow = new SignInFlow(new AuthServicesSignInBackend(rig.Create()));
        flow.OpenReset();

        await flow.RequestResetAsync(AuthRig.Email, "en");
        Assert.Equal(SignInPage.ResetConfirm, flow.Page);
        // A too-short password is refused with the requirements message and the flow stays on
        // confirm, so the same code can be sent again with a valid password.
        await flow.ConfirmResetAsync("123456", "short");
        Assert.Equal(SignInMessageKind.ResetPasswordRequirements, flow.Message.Kind);
        await flow.ConfirmResetAsync("123456", "Newer-pass-2");

        Assert.Equal((SignInPage.Password, SignInNotice.ResetSuccess), (flow.Page, flow.Notice));
        // A fresh instance shows the pool now holds the new password, not only this flow.
        Assert.IsType<Garvora.Auth.SignInOutcome.Success>(await rig.Create().Gateway.SignInAsync(AuthRig.Email, "Newer-pass-2"));
    }

    [Fact]
    public async Task AnAuthenticatorCodeFinishesAPasswordSignInThatAsksForIt()
    {
        await using var rig = await AuthRig.StartAsync();
        var enrolling = await rig.OwnerAsync();
        var access = enrolling.Sessions.Tokens.Load()!.AccessToken;
        // Associating and then verifying a software token with code 123456 enrols the user in
        // TOTP; the admin preference below makes the pool ask for it at sign-in.
        await rig.AwsAsync("AWSCognitoIdentityProviderService.AssociateSoftwareToken", "cognito-idp", new() { ["AccessToken"] = access });
        await rig.AwsAsync("AWSCognitoIdentityProviderService.VerifySoftwareToken", "cognito-idp", new() { ["AccessToken"] = access, ["UserCode"] = "123456" });
        // The enrolling session is dropped so the sign-in below starts signed out.
        enrolling.Sessions.ClearSession();
        await rig.AwsAsync("AWSCognitoIdentityProviderService.AdminSetUserMFAPreference", "cognito-idp", new System.Text.Json.Nodes.JsonObject
        {
            ["UserPoolId"] = rig.PoolId, ["Username"] = AuthRig.Email,
            ["SoftwareTokenMfaSettings"] = new System.Text.Json.Nodes.JsonObject { ["Enabled"] = true, ["PreferredMfa"] = true },
        });
        var auth = rig.Create();
        var flow = new SignInFlow(new AuthServicesSignInBackend(auth));
        SignedInEvent? signedIn = null;
        flow.SignedIn += e => signedIn = e;

        await flow.SignInAsync(AuthRig.Email, AuthRig.Password);
        Assert.Equal(SignInPage.Totp, flow.Page);
        Assert.Null(signedIn);
        // The code is given with a space to check it is accepted in that form; only this step
        // raises SignedIn.
        await flow.ConfirmMfaAsync("123 456");

        Assert.Equal(new SignedInEvent(SignInVia.Password, Brands.Default), signedIn);
        Assert.True(await auth.Sessions.IsSignedInAsync());
    }
}
