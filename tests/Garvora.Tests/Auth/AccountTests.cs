/*
 * Drives the account flows end to end against the auth rig: the owner signup wizard and the
 * account deletion flow. Both come from one AccountLifecycle built over a services instance, the
 * rig's secret store and a sign-out callback. The signup test moves the wizard through the
 * company, account and done steps, and the company is created only after a real sign-in. The
 * deletion test needs an acknowledgement and a fresh reauthentication before submitting, then
 * follows the deletion by its status secret while signed out.
 */
using Garvora.Auth;
using Garvora.Auth.Account;
using Garvora.Core.Config;

namespace Garvora.Tests.Auth;

[Collection(AuthCollection.Name)]
public sealed class AccountTests
{
    [Fact]
    public async Task TheOwnerSignupWizardCreatesTheCompanyOnceTheOwnerSignsIn()
    {
        await using var rig = await AuthRig.StartAsync();
        var auth = rig.Create();
        // The sign-out callback goes through the same gateway the test signs in with; the deletion
        // test checks the session is gone after submitting.
        var wizard = new AccountLifecycle(auth, rig.Secrets, () => auth.Gateway.SignOutAsync())
            .CreateOwnerSignup(OwnerProducts.Business, "desktop", internalBuild: false);

        await wizard.OpenAsync();
        Assert.Equal(OwnerSignupStep.Company, wizard.Step);
        wizard.Country = "DE";
        wizard.CompanyName = "Cafe Nord";
        wizard.BusinessTypeId = "cafe";
        await wizard.SubmitCompanyAsync();
        Assert.Equal(OwnerSignupStep.Account, wizard.Step);
        Assert.Equal(Brands.Default.Domain, wizard.AccountBrand);

        await auth.Gateway.SignInAsync(AuthRig.Email, AuthRig.Password);
        // The wizard waits at the account step until it is told of the sign-in, and only then
        // finishes; the result's owner id must equal the signed-in user's sub.
        await wizard.OnSignedInAsync();

        Assert.Equal(OwnerSignupStep.Done, wizard.Step);
        Assert.Equal(await auth.Sessions.CurrentUserSubAsync(), wizard.Result!.OwnerId);
        Assert.False(wizard.Existing);
        Assert.Equal("free", wizard.Plan!.Id);
    }

    [Fact]
    public async Task AnAccountDeletionIsRequestedOnlyAfterARecentReauthSignsOutAndIsFollowedUntilDone()
    {
        await using var rig = await AuthRig.StartAsync();
        var owner = await rig.OwnerAsync();
        var lifecycle = new AccountLifecycle(owner, rig.Secrets, () => owner.Gateway.SignOutAsync());
        var deletion = lifecycle.CreateDeletion(OwnerProducts.Business);

        await deletion.BeginAsync();
        Assert.Equal(DeletionStage.Consequences, deletion.Stage);
        deletion.Acknowledge();
        // Submitting right after acknowledging is refused because no reauthentication has happened
        // yet, and a wrong password yields Failed.
        Assert.False(await deletion.SubmitAsync());
        Assert.IsType<ReauthResult.Failed>(await deletion.ReauthAsync("Wrong-pass-1"));
        Assert.IsType<ReauthResult.Fresh>(await deletion.ReauthAsync(AuthRig.Password));

        Assert.True(await deletion.SubmitAsync());

        Assert.Equal(DeletionStage.Status, deletion.Stage);
        Assert.True(deletion.HasAcceptedRecord);
        Assert.False(await owner.Sessions.IsSignedInAsync());

        // Signed out, the status secret follows the deletion until it is done.
        var record = deletion.Record!;
        var seen = new List<DeletionState>();
        // Polls at most five times and stops early once Completed is seen, so a deletion that
        // never finishes still ends the loop; the expected trace takes four calls.
        while (seen.Count < 5 && seen.LastOrDefault() != DeletionState.Completed)
            seen.Add(Assert.IsType<DeletionReply<DeletionStatus>.Ok>(await lifecycle.Deletion.StatusAsync(record.ApiBase, record.Brand,
                record.DeletionId!, new DeletionStatusAuth.StatusSecret(record.StatusSecret!))).Value.State);
        Assert.Equal([DeletionState.Accepted, DeletionState.InProgress, DeletionState.InProgress, DeletionState.Completed], seen);
    }
}
