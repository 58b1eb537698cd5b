/*
 * Checks the cloud paths of a signed-in owner. An object uploaded through the owner's storage is
 * read back by a fresh services instance. The orders list reads an ingested order and gives the
 * same text on a second fetch.
 */
using System.Text;
using Garvora.Auth.Orders;
using Garvora.Auth.Yc;
using Garvora.Core.Config;

namespace Garvora.Tests.Auth;

[Collection(AuthCollection.Name)]
public sealed class CloudTests
{
    [Fact]
    public async Task AnObjectWrittenThroughCloudStorageIsReadBackFromS3()
    {
        await using var rig = await AuthRig.StartAsync();
        await rig.CreateBucketAsync(Brands.Default.DataBucket);
        var owner = await rig.OwnerAsync();
        var key = $"users/{await owner.Sessions.CurrentUserSubAsync()}/profile.json";

        await owner.Storage.UploadTextAsync(Brands.Default.DataBucket, key, """{"name":"Nord"}""");

        // A new instance has no in-memory copy of the upload, so the read must come from the
        // bucket.
        var restarted = rig.Create();
        Assert.Equal("""{"name":"Nord"}""", await restarted.Storage.DownloadTextAsync(Brands.Default.DataBucket, key));
    }

    [Fact]
    public async Task TheOrdersListReadsTheOwnersOrdersAndThenAnswersNotModified()
    {
        await using var rig = await AuthRig.StartAsync();
        var owner = await rig.OwnerAsync();
        await new YcOrdersIngest(Brands.Default, owner.Sessions.CurrentIdTokenAsync, owner.Http)
            .PutAsync("nord/42.order.create.json", Encoding.UTF8.GetBytes("""{"orderNumber":"42","status":"new"}"""));
        // The fallback factory throws, so the test fails if the list ever leaves its primary path;
        // the second list shares the owner's cache and must yield text equal to the first.
        var list = new OrdersLiveList(new SessionOrdersListAuth(owner.Sessions), new SwrOrdersStore(owner.Cache),
            _ => throw new InvalidOperationException("no fallback expected"), owner.Http);

        var first = await list.FetchAggregateTextAsync();
        var again = await new OrdersLiveList(new SessionOrdersListAuth(owner.Sessions), new SwrOrdersStore(owner.Cache),
            _ => throw new InvalidOperationException("no fallback expected"), owner.Http).FetchAggregateTextAsync();

        Assert.Contains("\"nord/42\":{\"orderNumber\":\"42\"", first);
        Assert.Equal(first, again);
    }
}
