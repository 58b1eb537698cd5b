/*
 * Drives refunds, staff creation and a staff member's own session through a fresh BusinessRig per
 * test. The refund test reads the owner's right first, then sends one request twice to check that
 * the second is treated as the same refund. The staff tests create employees through
 * StaffRepository, then either invite one or sign one in through the rig's auth and resolve that
 * session's scope. Results come back as StaffResult Ok or Err cases, or as a nullable
 * RefundFailure, so each step asserts the case before it reads any values.
 */
using Garvora.Business.Orders;
using Garvora.Business.ShiftTasks;
using Garvora.Business.Staff;
using Garvora.Core.Staff;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

/// <summary>The jobs that go straight to the back-office API: refunds, staff and the shift task board.</summary>
[Collection(AuthCollection.Name)]
public sealed class BackOfficeApiJobTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own rig, set up and torn
    /// down through IAsyncLifetime.
    /// </summary>
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_refund_is_issued_once_per_operation()
    {
        var owner = await _rig.OwnerIdAsync();
        var refunds = new RefundController(new SessionRefundApi(_rig.Env, () => true, () => owner), () => 0);
        // Every refund here follows a RefreshRightAsync call. The owner's session resolves to
        // RefundRight.Owner.
        await refunds.RefreshRightAsync();
        Assert.Equal(RefundRight.Owner, refunds.Right);

        var opId = Refunds.OpId("ord-1", 2500, 1000);
        var request = new RefundRequest(owner, "loc-1", "CAFE", "ord-1", opId, 1000, "  cold soup ", Currency: "GEL");
        RefundOutcome? done = null;
        // Null means success. The outcome reaches the callback, so done holds the last outcome
        // reported.
        Assert.Null(await refunds.RunAsync(request, o => done = o));
        Assert.Equal(1000, done!.AmountMinor);
        Assert.False(done.Duplicate);

        // The same operation sent again is the same refund, not a second one.
        Assert.Null(await refunds.RunAsync(request, o => done = o));
        Assert.True(done.Duplicate);
        // A fresh operation id with a zero amount is refused with RefundFailure.Nothing.
        Assert.Equal(RefundFailure.Nothing, await refunds.RunAsync(request with { OpId = "op-2", AmountMinor = 0 }));
    }

    [Fact]
    public async Task A_staff_member_is_added_and_invited()
    {
        var staff = new StaffRepository(_rig.Env);
        var created = Assert.IsType<StaffResult<StaffEmployee>.Ok>(
            await staff.CreateAsync("Nino", " Nino@Example.com ", "waiter", "Secret-pass-1", hasLogin: true));
        // The padded, mixed-case email is stored trimmed and lower-cased.
        Assert.Equal("nino@example.com", created.Value.Email);

        var invite = Assert.IsType<StaffResult<StaffInvite>.Ok>(await staff.InviteAsync(created.Value.Sub)).Value;
        Assert.Equal("nino@example.com", invite.SentTo);
        Assert.True(invite.IsManual);
        Assert.NotEqual("", invite.TempPassword);

        // Matching is on the normalized email, so a second create with it fails with
        // email_already_employee and the list keeps one person.
        var again = Assert.IsType<StaffResult<StaffEmployee>.Err>(
            await staff.CreateAsync("Nino", "nino@example.com", "waiter", "Secret-pass-1", hasLogin: true));
        Assert.Equal("email_already_employee", again.Code);
        var list = Assert.IsType<StaffResult<IReadOnlyList<StaffEmployee>>.Ok>(await staff.ListAsync());
        Assert.Single(list.Value);
    }

    [Fact]
    public async Task A_staff_members_session_resolves_its_location_scope()
    {
        Assert.IsType<StaffResult<StaffEmployee>.Ok>(await new StaffRepository(_rig.Env)
            .CreateAsync("Levan", "levan@example.com", "waiter", "Secret-pass-1", hasLogin: true));
        // The employee's own session (not the owner's), signed in on the user pool, and its services' scope.
        var levan = await _rig.Auth.StaffAsync("levan@example.com", await _rig.OwnerIdAsync(), "waiter");
        var scope = levan.StaffScope;

        // Resolving the employee's own scope yields staff access that isn't restricted, and
        // LastFailed stays false.
        var access = await scope.ResolveAsync();

        Assert.True(access.IsStaff);
        Assert.False(access.Restricted);
        Assert.False(scope.LastFailed);
    }
}
