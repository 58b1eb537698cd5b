using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Mail.Api;
using Garvora.Mail.Store;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Mail;

/// <summary>Moto's Cognito and the backend stand-in (<see cref="AuthRig"/>), the users signed in there,
/// and mail stores joined as the app joins them over each user's session.</summary>
internal sealed class MailRig : IAsyncDisposable
{
    private readonly Dictionary<string, AuthServices> _users = [];
    private HttpClient _http = null!;
    public required AuthRig Auth { get; init; }
    public string Root { get; } = Directory.CreateTempSubdirectory("garvora-mail-").FullName;

    public static async Task<MailRig> StartAsync(params string[] users)
    {
        var rig = new MailRig { Auth = await AuthRig.StartAsync() };
        rig._http = rig.Auth.Http();
        foreach (var user in users) rig._users[user] = await rig.Auth.SignedInAsync(user);
        return rig;
    }

    /// <summary>A store for one signed-in user, its encrypted cache in a folder named after them.</summary>
    public MailStore StoreFor(string address, ISecretStore secrets)
    {
        var api = new MailApi(new HttpMailTransport(_users[address].Sessions, _http));
        var cache = new MailCache(Path.Combine(Root, address, "mail"), secrets);
        var temp = new MailTempFiles(Path.Combine(Root, address, "temp"));
        return new MailStore(api, cache, temp, new HttpMailBlobTransport(_http));
    }

    public async ValueTask DisposeAsync()
    {
        await Auth.DisposeAsync();
        _http.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
