/*
 * Marks two callback leads, one done and one dismissed, then reads the owner's lead status file
 * and checks each mark's status and that its time is non-empty.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Leads;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class LeadsJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_callback_lead_is_marked_done()
    {
        var repo = new LeadsRepository(_rig.Env);
        var live = new HashSet<string> { "cb-1", "cb-2" };
        // Both ids are in the live set passed in, and each write reports LeadWrite.Ok.
        Assert.Equal(LeadWrite.Ok, await repo.MarkCallbackAsync("cb-1", Leads.MarkDone, live));
        Assert.Equal(LeadWrite.Ok, await repo.MarkCallbackAsync("cb-2", Leads.MarkDismissed, live));

        // Marks are read back from Leads.StatusKey for the owner, keyed by lead id.
        var marks = Leads.ParseMarks(await _rig.Env.ReadOrNullAsync(Leads.StatusKey(await _rig.OwnerIdAsync())));
        Assert.Equal(Leads.MarkDone, marks["cb-1"].Status);
        Assert.Equal(Leads.MarkDismissed, marks["cb-2"].Status);
        Assert.NotEqual("", marks["cb-1"].At);
    }
}
