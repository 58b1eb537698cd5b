/*
 * Checks that an object read through the local-copy storage is kept on disk and can be read back
 * after a restart without the cloud. The first storage fetches the object from the rig's object
 * store and writes the copy under the layout's directory. The rig is then disposed, and a second
 * storage opened on the same layout must answer from that copy.
 */
using Garvora.Core.Platform;
using Garvora.Sync;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Sync;

[Collection(AuthCollection.Name)]
public sealed class LocalCopyTests
{
    [Fact]
    public async Task AFetchedObjectIsReadBackFromTheCopyAfterARestart()
    {
        var auth = await AuthRig.StartAsync();
        var owner = await auth.OwnerAsync();
        var layout = new AppDataLayout(SyncTestNet.TempDir());
        var bucket = owner.Sessions.Brand.DataBucket;
        var key = $"users/{await owner.Sessions.CurrentOwnerIdAsync()}/inventory/products.json";
        await auth.CreateBucketAsync(bucket);
        await owner.Storage.UploadTextAsync(bucket, key, """{"items":[{"sku":"TEA","price":3}]}""");

        var storage = LocalCopyRuntime.Storage(owner.Storage, LocalCopyRuntime.Open(layout), owner.Sessions);
        Assert.Contains("TEA", await storage.DownloadTextAsync(bucket, key));
        // Disposed here rather than through a using, so the cloud is already gone when the
        // reopened storage is queried.
        await auth.DisposeAsync();

        // Restarted, with the cloud gone: the copy on disk answers.
        var reopened = LocalCopyRuntime.Storage(owner.Storage, LocalCopyRuntime.Open(layout), owner.Sessions);
        var entry = await reopened.PeekCopyAsync(bucket, key);
        Assert.NotNull(entry);
        Assert.Contains("TEA", entry.Text);
        // An object never fetched is not in the copy.
        Assert.Null(await reopened.PeekCopyAsync(bucket, key.Replace("products", "barcode-index")));
    }
}
