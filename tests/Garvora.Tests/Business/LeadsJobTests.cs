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
        Assert.Equal(LeadWrite.Ok, await repo.MarkCallbackAsync("cb-1", Leads.MarkDone, live));
        Assert.Equal(LeadWrite.Ok, await repo.MarkCallbackAsync("cb-2", Leads.MarkDismissed, live));

        var marks = Leads.ParseMarks(await _rig.Env.ReadOrNullAsync(Leads.StatusKey(await _rig.OwnerIdAsync())));
        Assert.Equal(Leads.MarkDone, marks["cb-1"].Status);
        Assert.Equal(Leads.MarkDismissed, marks["cb-2"].Status);
        Assert.NotEqual("", marks["cb-1"].At);
    }

    [Fact]
    public async Task The_storefronts_leads_are_loaded_and_one_is_taken_in_work()
    {
        // What the guests' pages leave for location loc1: a site form, a popup entry and a contact message.
        var owner = await _rig.OwnerIdAsync();
        using var guest = new HttpClient { BaseAddress = _rig.Auth.BackendUrl };
        JsonObject Lead(JsonObject row) { row["ownerId"] = owner; row["locationId"] = "loc1"; return row; }
        (await guest.PostAsJsonAsync("commerce/forms", Lead(new JsonObject
        {
            ["source"] = "site-form", ["title"] = "Catering",
            ["values"] = new JsonArray(new JsonObject { ["id"] = "name", ["value"] = "Nino" }, new JsonObject { ["id"] = "phone", ["value"] = "+995555" }),
        }))).EnsureSuccessStatusCode();
        (await guest.PostAsJsonAsync("commerce/engagement", Lead(new JsonObject { ["email"] = "levan@example.com", ["name"] = "Levan" }))).EnsureSuccessStatusCode();
        (await guest.PostAsJsonAsync("commerce/contact", Lead(new JsonObject { ["message"] = "Do you deliver?", ["name"] = "Ana" }))).EnsureSuccessStatusCode();
        var repo = new LeadsRepository(_rig.Env);

        var snapshot = await repo.LoadAsync("loc1");

        Assert.All(snapshot.Channels.Values, read => Assert.Equal(ChannelRead.Ok, read));
        var form = Assert.Single(snapshot.Leads, l => l.Channel == LeadChannel.Form);
        Assert.Equal(("Nino", "+995555", "Catering"), (form.Name, form.Phone, form.Group));
        Assert.Equal("levan@example.com", Assert.Single(snapshot.Leads, l => l.Channel == LeadChannel.Popup).Email);
        Assert.Equal("Do you deliver?", Assert.Single(snapshot.Leads, l => l.Channel == LeadChannel.Message).Summary);

        var (write, claims) = await repo.ClaimAsync("loc1", form.ClaimKey!, release: false, force: false);
        Assert.Equal(LeadWrite.Ok, write);
        Assert.Equal(await repo.MySubAsync(), claims![form.ClaimKey!].Sub);
        Assert.Equal(LeadState.InWork, Leads.StateOf(form, snapshot.Marks, (await repo.LoadAsync("loc1")).Claims));
    }
}
