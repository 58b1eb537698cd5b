using System.Net.Http;
using Garvora.Business.Data;

namespace Garvora.Business.PhotoEnhance;

/// <summary>
/// Photo enhance composition: the client, store and jobs controller are assembled here.
/// </summary>
public static class PhotoEnhanceLayer
{
    /// <summary>
    /// The jobs controller over the brand's API base and the session's current ID token,
    /// with its job store kept in the file at <paramref name="storePath"/>. Without an
    /// <paramref name="http"/> client, one with a 60-second timeout is made.
    /// </summary>
    public static PhotoEnhanceJobs Create(BusinessEnv env, string storePath, HttpClient? http = null)
    {
        // A client passed in keeps its own timeout; only one made here gets 60 seconds.
        var client = http ?? new() { Timeout = TimeSpan.FromSeconds(60) };
        // The API base and the ID token go in as functions, not as values read here.
        return new PhotoEnhanceJobs(
            new PhotoEnhanceApi(new HttpPhotoEnhanceTransport(client,
                () => env.Brand.ApiBase, ct => env.Sessions.CurrentIdTokenAsync(ct))),
            new PhotoEnhanceJobStore(new FilePhotoEnhanceKeyValue(storePath)));
    }
}
