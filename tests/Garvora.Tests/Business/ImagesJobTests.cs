/*
 * Walks a dish photo from upload through an enhancement quote, a job and an apply, over the rig's
 * storage and HTTP. The upload goes through ImageRepository into the photo bucket.
 * PhotoEnhanceLayer then asks for capabilities, drafts ops from them, quotes, starts and applies.
 * Each step feeds the next: the quote goes into the start, the job's latest result into the apply,
 * and the capabilities' photo revision into the apply's guard.
 */
using Garvora.Business.Images;
using Garvora.Business.PhotoEnhance;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class ImagesJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_dish_photo_is_uploaded_enhanced_for_its_quote_and_applied()
    {
        var images = new ImageRepository(_rig.Env);
        // The photo bucket is created first so the upload has somewhere to land.
        await _rig.Auth.CreateBucketAsync(images.PhotoBucket);
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
        // The extension is lower-cased, so .JPG is stored as original.jpg under the dish's folder,
        // relative to users/{owner}/.
        var (rel, _) = await images.UploadDishOriginalAsync("dish-1", jpeg, ".JPG");
        Assert.Equal("menu-photos/dish-1/original.jpg", rel);
        Assert.Equal(jpeg, await _rig.Env.Transport.GetBytesAsync(images.PhotoBucket, $"users/{await _rig.OwnerIdAsync()}/{rel}"));

        // The layer as ImageRepository.PhotoEnhanceAsync builds it, over this machine's transport.
        var jobs = PhotoEnhanceLayer.Create(_rig.Env, Path.Combine(_rig.Root, "pe.json"), _rig.Auth.Http());
        var photo = PhotoEnhanceWire.Photo(PhotoEnhanceContract.Subject.CatalogItem, "dish-1");
        var caps = await jobs.CapabilitiesAsync(photo, "food");
        var draft = PhotoEnhanceDrafts.ForCapabilities(caps, null);
        Assert.Equal(["auto"], draft.Ops);

        var quote = await jobs.QuoteAsync(photo, draft, locale: "en");
        Assert.True(jobs.QuoteUsable(quote));
        // 40,000 USD micros is 0.04 USD charged.
        Assert.Equal(40_000, quote.Price.Charged!.UsdMicros);
        var job = await jobs.StartAsync(photo, quote);
        // Once StartAsync returns, the store no longer holds a pending start for the photo.
        Assert.Null(jobs.Store.Get(photo)!.PendingStart);
        var version = PhotoEnhanceJobFacts.LatestResult(job)!;

        var applied = await jobs.ApplyAsync(photo, version.VersionId, caps.PhotoRevision);
        Assert.Equal(version.VersionId, applied.VersionId);
        Assert.NotEqual(caps.PhotoRevision, applied.PhotoRevision);
        // Applying on the revision read before is refused: the card changed since.
        var stale = await Assert.ThrowsAsync<PhotoEnhanceException>(() => jobs.ApplyAsync(photo, "original", caps.PhotoRevision));
        Assert.Equal("photo_changed_elsewhere", stale.Problem.Code);
    }
}
