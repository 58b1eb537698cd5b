using Garvora.Backend;
using Garvora.Core.Platform;
using Garvora.Sync;

namespace Garvora.Tests.Sync;

public sealed class LocalCopyTests
{
    [Fact]
    public async Task AFetchedObjectIsReadBackFromTheCopyAfterARestart()
    {
        var (app, baseUrl) = await BackendHost.StartAsync();
        var layout = new AppDataLayout(SyncTestNet.TempDir());
        var sessions = new TestSessions(baseUrl);
        const string bucket = "garvora-data", key = "users/owner-1/inventory/products.json";
        await new HttpOrdersBucket(baseUrl).UploadTextAsync(bucket, "users/owner-1/inventory/products.json", """{"items":[{"sku":"TEA","price":3}]}""");

        var storage = LocalCopyRuntime.Storage(new HttpOrdersBucket(baseUrl), LocalCopyRuntime.Open(layout), sessions);
        Assert.Contains("TEA", await storage.DownloadTextAsync(bucket, key));
        await app.DisposeAsync();

        // Restarted, with the backend gone: the copy on disk answers.
        var reopened = LocalCopyRuntime.Storage(new HttpOrdersBucket(baseUrl), LocalCopyRuntime.Open(layout), sessions);
        var entry = await reopened.PeekCopyAsync(bucket, key);
        Assert.NotNull(entry);
        Assert.Contains("TEA", entry.Text);
        // An object never fetched is not in the copy.
        Assert.Null(await reopened.PeekCopyAsync(bucket, "users/owner-1/inventory/barcode-index.json"));
    }
}
