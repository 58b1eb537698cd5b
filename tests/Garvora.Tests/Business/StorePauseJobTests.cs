/*
 * Pauses a location through the store pause controller, then reads the state back with a separate
 * controller over a new repository. The request is built by the codec from the mode, the term, the
 * channels and the reason. Apply writes it, refresh fills Entries per location id, and resume
 * clears the pause. Using a second controller means the values come from the server and not from
 * the writer's memory.
 */
using Garvora.Business.Orders;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class StorePauseJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task The_store_is_paused_and_resumed()
    {
        var pause = new StorePauseController(new StorePauseRepository(_rig.Env));
        // The request is a closed pause for a custom term of 30, with an empty channel set, 0 for
        // the following argument, and a reason. It is timed from now, so Active holds when checked
        // straight after.
        var request = StorePauseCodec.RequestFor("loc-1", PauseMode.Closed, new PauseTerm.CustomTerm(30),
            new HashSet<PauseChannel>(), 0, "inventory", DateTimeOffset.UtcNow);
        await pause.ApplyAsync(request);

        // A fresh controller reads the state the server now holds.
        var reader = new StorePauseController(new StorePauseRepository(_rig.Env));
        // Refresh takes a list of location ids and replaces each entry's state with what the
        // server holds.
        await reader.RefreshAsync(["loc-1"]);
        var state = reader.Entries["loc-1"].State;
        Assert.True(state.Paused);
        Assert.Equal(PauseMode.Closed, state.Mode);
        Assert.Equal("inventory", state.Reason);
        Assert.True(StorePauseCodec.Active(state, DateTimeOffset.UtcNow));

        // Resume is called on the writing controller; the reader only sees the change after it
        // refreshes again.
        await pause.ResumeAsync("loc-1");
        await reader.RefreshAsync(["loc-1"]);
        Assert.False(reader.Entries["loc-1"].State.Paused);
    }
}
