using Garvora.Business.PhotoEnhance;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;

namespace Garvora.Tests.BusinessTabs;

/// <summary>The menu tab's photo enhance over <see cref="PhotoEnhanceLayer"/> and its job file, against the backend
/// stand-in: a start left pending is resent when the tab opens, the photo's job is followed to its result and that
/// result applied.</summary>
[Collection(AuthCollection.Name)]
public sealed class PhotoEnhanceResumeJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    private string StorePath => Path.Combine(_rig.Root, "photo-enhance", "jobs.json");

    [Fact]
    public async Task A_start_cut_off_before_its_answer_is_resent_once_when_the_tab_opens_and_its_result_applied()
    {
        var photo = PhotoEnhanceWire.Photo(PhotoEnhanceContract.Subject.CatalogItem, "dish-1");
        var before = PhotoEnhanceLayer.Create(_rig.Env, StorePath, _rig.Auth.Http());
        var caps = await before.CapabilitiesAsync(photo, "food");
        var quote = await before.QuoteAsync(photo, PhotoEnhanceDrafts.ForCapabilities(caps, null), locale: "en");
        // What StartAsync persists before it sends; the app closed before the send.
        before.Store.Update(photo, t => t with { PendingStart = new(PhotoEnhanceWire.NewKey(), quote.QuoteId, quote.BodyHash) });

        // The tab opens again: the jobs over the same file, resumed; then the photo opened as the enhance click does.
        var jobs = PhotoEnhanceLayer.Create(_rig.Env, StorePath, _rig.Auth.Http());
        Assert.Empty(await jobs.ResumeAllAsync());
        Assert.Null(jobs.Store.Get(photo)!.PendingStart);
        var opened = await jobs.OpenAsync(photo, "food");
        Assert.NotNull(opened.Job);
        var followed = new List<PhotoEnhanceWatch>();
        await foreach (var step in jobs.WatchAsync(opened.Job.JobId, opened.Job)) followed.Add(step);
        var ready = Assert.IsType<PhotoEnhanceWatch.Update>(Assert.Single(followed)).Job;
        var version = PhotoEnhanceJobFacts.LatestResult(ready)!;
        var applied = await jobs.ApplyAsync(photo, version.VersionId, opened.Capabilities.PhotoRevision);
        Assert.Equal(version.VersionId, applied.VersionId);

        // One job for the photo, and nothing left to resend or to show again.
        Assert.Single((await jobs.HistoryAsync(photo)).Versions);
        Assert.Empty(await jobs.ResumeAllAsync());
        Assert.Null((await jobs.OpenAsync(photo, "food")).Job);
    }
}
