using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Garvora.Auth;
using Garvora.Business.Data;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Sync;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

/// <summary>
/// A signed-in owner (moto's Cognito and S3 and the backend stand-in, through <see cref="AuthRig"/>) and the
/// back office's <see cref="BusinessEnv"/> as the program builds it: the session and cloud storage of 022, the
/// sync runtime's journaled signals of 003, and <see cref="SessionBusinessTransport"/> over 022's HTTP and the
/// session's storage gateway.
/// </summary>
public sealed class BusinessRig : IAsyncLifetime
{
    public AuthRig Auth { get; private set; } = null!;
    public AuthServices Owner { get; private set; } = null!;
    public SyncRuntime Sync { get; private set; } = null!;
    public BusinessEnv Env { get; private set; } = null!;
    public BrandInfo Brand => Owner.Sessions.Brand;
    public string Root { get; } = Directory.CreateTempSubdirectory("garvora-business-").FullName;

    public async Task InitializeAsync()
    {
        Auth = await AuthRig.StartAsync();
        Owner = await Auth.OwnerAsync();
        await Auth.CreateBucketAsync(Brand.DataBucket);
        await Auth.CreateBucketAsync(Brand.OrdersBucket);
        Sync = new SyncRuntime("business", new AppDataLayout(Root), Owner.Storage, Owner.Sessions, http: Auth.Http());
        await Sync.StartAsync();
        Env = new BusinessEnv(Owner.Sessions, Owner.Storage, Sync.Signals,
            new SessionBusinessTransport(Owner.Http, Owner.Sessions.Storage));
    }

    public async Task<string> OwnerIdAsync() => (await Env.OwnerIdAsync())!;

    /// <summary>The objects stored in the data bucket under <paramref name="prefix"/> whose keys pass
    /// <paramref name="keep"/>, in key order (signal files sort oldest first), as the cloud finds them.</summary>
    public async Task<List<(string Key, JsonObject Body)>> ObjectsAsync(string prefix, Func<string, bool> keep)
    {
        using var http = Auth.Http();
        var list = XDocument.Parse(await http.GetStringAsync(
            $"https://s3.amazonaws.com/{Brand.DataBucket}?list-type=2&prefix={Uri.EscapeDataString(prefix)}"));
        var found = new List<(string, JsonObject)>();
        foreach (var key in list.Descendants().Where(e => e.Name.LocalName == "Key").Select(e => e.Value).Where(keep).Order(StringComparer.Ordinal))
            found.Add((key, JsonNode.Parse(await Owner.Storage.DownloadTextAsync(Brand.DataBucket, key))!.AsObject()));
        return found;
    }

    /// <summary>The signal files (<c>{time}_{id}.{name}.{action}.json</c>) under <paramref name="prefix"/>.</summary>
    public Task<List<(string Key, JsonObject Body)>> SignalsAsync(string prefix) =>
        ObjectsAsync(prefix, k => Regex.IsMatch(k, @"/\d+_[0-9A-Z]{5}\.[^/]+$"));

    public async Task DisposeAsync()
    {
        Sync.Dispose();
        await Auth.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
