using Garvora.Business.Images;
using Garvora.Business.PhotoEnhance;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;

namespace Garvora.Tests.BusinessTabs;

/// <summary>The menu tab's photo enhance over <see cref="PhotoEnhanceSession"/> and <see cref="PhotoEnhanceLayer"/>'s jobs,
/// against the backend stand-in: a job still rendering is cancelled, the next one's result applied and reverted to the
/// original under a new photo revision.</summary>
[Collection(AuthCollection.Name)]
public sealed class PhotoEnhanceSessionJobTests : IAsyncLifetime
{
    private const string RenderMs = "GARVORA_STANDIN_ENHANCE_RENDER_MS";
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();

    public Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable(RenderMs, null);
        return _rig.DisposeAsync();
    }

    [Fact]
    public async Task An_enhance_is_cancelled_while_it_renders_and_an_applied_one_reverted()
    {
        var jobs = PhotoEnhanceLayer.Create(_rig.Env, Path.Combine(_rig.Root, "photo-enhance", "jobs.json"), _rig.Auth.Http());
        var photo = PhotoEnhanceWire.Photo(PhotoEnhanceContract.Subject.CatalogItem, "dish-1");
        var applied = new List<PhotoEnhanceApplyResult>();
        var session = new PhotoEnhanceSession(jobs, photo, "en", "food", quoteDebounce: TimeSpan.Zero, onApplied: applied.Add);
        await session.OpenAsync();
        await session.RequoteAsync(true);

        Environment.SetEnvironmentVariable(RenderMs, "60000");
        await session.RunAsync();
        var rendering = session.Ui.Job!;
        Assert.True(session.CanCancel());
        await session.CancelAsync();
        // The job's watch may show the queued job once more before the cancelled one.
        for (var until = DateTime.UtcNow.AddSeconds(10); session.Ui.Job!.State != "canceled" && DateTime.UtcNow < until;) await Task.Delay(50);
        Assert.Equal(("canceled", rendering.JobId), (session.Ui.Job!.State, session.Ui.CanceledJobId));

        Environment.SetEnvironmentVariable(RenderMs, null);
        await session.RequoteAsync(true);
        // The cancelled job's watch may show it queued once more after the cancel, and a run is refused while a job
        // runs: the run is pressed again until the new job has started, then its watch shows it ready.
        for (var until = DateTime.UtcNow.AddSeconds(10); session.Ui.Job!.JobId == rendering.JobId && DateTime.UtcNow < until; await Task.Delay(50))
            await session.RunAsync();
        for (var until = DateTime.UtcNow.AddSeconds(10); session.Ui.Job!.State != "ready" && DateTime.UtcNow < until;) await Task.Delay(50);
        Assert.Equal("ready", session.Ui.Job!.State);
        Assert.NotEqual(rendering.JobId, session.Ui.Job!.JobId);
        await session.ApplyAsync();
        var version = Assert.Single(applied).VersionId;
        Assert.Equal(version, session.Ui.AppliedVersionId);

        await session.UndoApplyAsync();
        Assert.Equal(("original", "r2"), (applied[^1].VersionId, applied[^1].PhotoRevision));
        Assert.Null(session.Ui.LastApply);
        Assert.Equal("r2", (await jobs.CapabilitiesAsync(photo, "food")).PhotoRevision);
        session.Close();
    }
}
