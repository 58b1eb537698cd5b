/*
 * Checks what the back office writes against what the till and courier readers see in the owner's
 * files. Codes go out as changes that OrderPipelineStub applies on DrainAsync, so each read of
 * them follows a drain. Staff, by contrast, is read back right after the create. The till's
 * TablesRepository and StaffRepository, and the courier's StaffRepository, all read with the
 * owner's storage and sessions.
 */
using Garvora.Business.Codes;
using Garvora.Business.Data;
using Garvora.Business.Devices;
using Garvora.Business.Staff;
using Garvora.Courier.Core;
using Garvora.OrderPipeline.Stub;
using Garvora.Pos.Data;
using Garvora.Tests.Auth;
using TillStaff = Garvora.Orders.Data.StaffRepository;
using CourierStaff = Garvora.Courier.Core.StaffRepository;

namespace Garvora.Tests.Business;

/// <summary>What the back office writes and the till and the courier part read back from the owner's files: the codes
/// tab's codes (applied by the order pipeline stand-in to <c>codes.json</c>) and the staff index.</summary>
[Collection(AuthCollection.Name)]
public sealed class OwnerFilesJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_table_code_and_a_device_code_issued_in_the_codes_tab_are_listed_by_the_tab_and_the_tills_hall()
    {
        var env = _rig.Env;
        // The pipeline is built but never started; DrainAsync is called by hand after each write.
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase));
        var tables = new ClientCodesRepository(env);
        // The tab's access check always answers Allowed here, whatever the session.
        var codes = new LoginCodesRepository(env, tables, _ => Task.FromResult(LoginCodesAccess.Allowed));
        var (table, made) = await tables.CreateCodeAsync("Table 5", "loc-1", 0, false, 0, "fixed", false, new HashSet<string>());
        Assert.True(made.Success, made.Error);
        var (device, issued) = await codes.CreateDeviceAsync(new NewDeviceCode("Kitchen screen", DeviceTarget.KitchenDisplay, ["loc-1"],
            null, "", new HashSet<string>(DeviceTarget.KitchenDisplay.DefaultOn)), new HashSet<string>());
        Assert.True(issued.Success, issued.Error);
        await pipeline.DrainAsync();

        // The codes tab lists only the device code; the table code is not among the login codes.
        Assert.Equal(device, Assert.Single(await codes.LoadAsync()).Id);
        var hall = new TablesRepository(_rig.Owner.Storage, _rig.Owner.Sessions);
        // The till's hall reads the table code for loc-1 with the id and name it was created with.
        var listed = Assert.Single(await hall.FetchTableCodesAsync("loc-1"));
        Assert.Equal((table, "Table 5"), (listed.Id, listed.Name));

        // A table deleted in the tab leaves the hall.
        Assert.True((await tables.DeleteCodeAsync(table)).Success);
        await pipeline.DrainAsync();
        Assert.Empty(await hall.FetchTableCodesAsync("loc-1"));
    }

    [Fact]
    public async Task A_person_added_in_the_back_office_is_in_the_staff_index_the_till_and_the_courier_part_read()
    {
        // The person has no login and no password, yet still appears in the index that both
        // readers use.
        var added = Assert.IsType<StaffResult<StaffEmployee>.Ok>(
            await new Garvora.Business.Staff.StaffRepository(_rig.Env).CreateAsync("Mari", "mari@example.com", "cashier", null, hasLogin: false)).Value;

        var person = Assert.Single(await new TillStaff(_rig.Owner.Storage, _rig.Owner.Sessions).EmployeesAsync());
        Assert.Equal((added.Sub, "Mari", "cashier"), (person.Sub, person.Name, person.Role));
        Assert.Equal("Mari", await new CourierStaff(_rig.Owner.Storage, CourierAccount.Of(_rig.Owner.Sessions))
            .ResolveDisplayNameAsync(added.Sub, null));
    }
}
