using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Social;
using Garvora.Backend;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Tests.Support;
using Microsoft.AspNetCore.Builder;

namespace Garvora.Tests.Auth;

/// <summary>Auth tests share the process-wide pool facts, so they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AuthCollection { public const string Name = "auth"; }

/// <summary>
/// moto (Cognito user pool + identity pool, S3) and the backend stand-in on loopback, the brands'
/// pool facts set to moto's pool, and <see cref="AuthServices.Create"/> given a transport that
/// sends the code's own *.amazonaws.com hosts to moto and the brands' *.example hosts to the stand-in.
/// </summary>
public sealed class AuthRig : IAsyncDisposable
{
    public const string Email = "owner@example.com", Password = "Right-pass-1";
    private static readonly IReadOnlyDictionary<string, BrandPoolFacts> Original = Brands.PoolFacts;

    private readonly Moto _moto;
    private WebApplication _backend;
    public Uri BackendUrl { get; }
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "garvora-auth-" + Guid.NewGuid().ToString("N"));
    public MemorySecretStore Secrets { get; } = new();
    public string ClientId { get; private set; } = "";
    public string PoolId { get; private set; } = "";
    public List<string> Opened { get; } = [];

    private AuthRig(Moto moto, WebApplication backend, Uri backendUrl) => (_moto, _backend, BackendUrl) = (moto, backend, backendUrl);

    public static async Task<AuthRig> StartAsync()
    {
        var moto = await Moto.StartAsync();
        var (backend, url) = await BackendHost.StartAsync(s3: moto.Url);
        var rig = new AuthRig(moto, backend, url);
        rig.PoolId = (string)(await rig.AwsAsync("AWSCognitoIdentityProviderService.CreateUserPool", "cognito-idp",
            new JsonObject { ["PoolName"] = "owners", ["UsernameAttributes"] = new JsonArray("email") }))["UserPool"]!["Id"]!;
        rig.ClientId = (string)(await rig.AwsAsync("AWSCognitoIdentityProviderService.CreateUserPoolClient", "cognito-idp", new JsonObject
        {
            ["UserPoolId"] = rig.PoolId, ["ClientName"] = "windows",
            ["ExplicitAuthFlows"] = new JsonArray("ALLOW_USER_PASSWORD_AUTH", "ALLOW_REFRESH_TOKEN_AUTH"),
        }))["UserPoolClient"]!["ClientId"]!;
        var identityPool = (string)(await rig.AwsAsync("AWSCognitoIdentityService.CreateIdentityPool", "cognito-identity", new JsonObject
        {
            ["IdentityPoolName"] = "owners", ["AllowUnauthenticatedIdentities"] = false,
        }))["IdentityPoolId"]!;
        await rig.AddUserAsync(Email, Password);
        // Every AWS brand on moto's one pool; the Yandex Cloud brand keeps its own (empty) facts.
        Brands.PoolFacts = Original.ToDictionary(f => f.Key, f => f.Value.UserPoolId.Length == 0 ? f.Value
            : f.Value with { CognitoRegion = "us-east-1", UserPoolId = rig.PoolId, UserPoolClientId = rig.ClientId, IdentityPoolId = identityPool });
        return rig;
    }

    /// <summary>The app's composition root as a program builds it, over this rig's secrets and folder.</summary>
    public AuthServices Create(ISecretStore? secrets = null, string device = "owner") => AuthServices.Create(secrets ?? Secrets,
        new AppDataLayout(Path.Combine(Root, device)), new SocialAppConfig("owner", "garvora"),
        url => { Opened.Add(url); return true; }, http: Http());

    /// <summary>A client that reaches the code's own hosts on this machine, as the program's transport does here
    /// (over <paramref name="inner"/> when the test switches the network).</summary>
    public HttpClient Http(bool redirects = true, HttpMessageHandler? inner = null) =>
        new(new Loopback(_moto.Url, BackendUrl, inner ?? new HttpClientHandler { AllowAutoRedirect = redirects }));

    /// <summary>Signs the owner in through the gateway and returns its services.</summary>
    public async Task<AuthServices> OwnerAsync()
    {
        var auth = Create();
        Assert.IsType<SignInOutcome.Success>(await auth.Gateway.SignInAsync(Email, Password));
        return auth;
    }

    /// <summary>Adds a user and signs them in on a device of their own name; returns its services.</summary>
    public async Task<AuthServices> SignedInAsync(string email)
    {
        await AddUserAsync(email, Password);
        var auth = Create(new MemorySecretStore(), email);
        Assert.IsType<SignInOutcome.Success>(await auth.Gateway.SignInAsync(email, Password));
        return auth;
    }

    /// <summary>Adds one of <paramref name="ownerId"/>'s staff (or devices) to the pool, its owner and role in the
    /// pool's custom attributes as the id token carries them, and signs it in on a device of its own name.</summary>
    public async Task<AuthServices> StaffAsync(string email, string ownerId, string role)
    {
        await AddUserAsync(email, Password, new JsonObject { ["custom:ownerId"] = ownerId, ["custom:role"] = role });
        var auth = Create(new MemorySecretStore(), email);
        Assert.IsType<SignInOutcome.Success>(await auth.Gateway.SignInAsync(email, Password));
        return auth;
    }

    /// <summary>Takes the backend stand-in off the network (moto stays), as a lost connection does: open sockets are
    /// cut, not waited for.</summary>
    public async Task StopBackendAsync()
    {
        using var cut = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await _backend.StopAsync(cut.Token);
    }

    /// <summary>Brings a stopped backend stand-in back at the same address, as a backend that restarted: what it kept
    /// in memory is gone.</summary>
    public async Task StartBackendAsync()
    {
        await _backend.DisposeAsync();
        _backend = BackendHost.Build(BackendUrl.ToString().TrimEnd('/'));
        await _backend.StartAsync();
    }

    public async Task AddUserAsync(string email, string password, JsonObject? attributes = null)
    {
        await AwsAsync("AWSCognitoIdentityProviderService.AdminCreateUser", "cognito-idp", new JsonObject
        {
            ["UserPoolId"] = PoolId, ["Username"] = email, ["MessageAction"] = "SUPPRESS",
            ["UserAttributes"] = new JsonArray([new JsonObject { ["Name"] = "email", ["Value"] = email },
                .. (attributes ?? []).Select(a => (JsonNode)new JsonObject { ["Name"] = a.Key, ["Value"] = a.Value!.DeepClone() })]),
        });
        await AwsAsync("AWSCognitoIdentityProviderService.AdminSetUserPassword", "cognito-idp", new JsonObject
        {
            ["UserPoolId"] = PoolId, ["Username"] = email, ["Password"] = password, ["Permanent"] = true,
        });
    }

    public async Task CreateBucketAsync(string bucket)
    {
        using var http = new HttpClient();
        (await http.PutAsync(new Uri(_moto.Url, bucket), null)).EnsureSuccessStatusCode();
    }

    /// <summary>An admin call to moto (unsigned; moto routes it by the credential scope).</summary>
    public async Task<JsonObject> AwsAsync(string target, string service, JsonObject body)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, _moto.Url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/x-amz-json-1.1"),
        };
        request.Headers.Add("X-Amz-Target", target);
        request.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential=test/20240101/us-east-1/{service}/aws4_request, SignedHeaders=host, Signature=x");
        var reply = await http.SendAsync(request);
        var text = await reply.Content.ReadAsStringAsync();
        Assert.True(reply.IsSuccessStatusCode, text);
        return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
    }

    public async ValueTask DisposeAsync()
    {
        Brands.PoolFacts = Original;
        await _backend.DisposeAsync();
        await _moto.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (DirectoryNotFoundException) { }
    }

    /// <summary>Sends AWS hosts to moto and the brands' hosts to the backend stand-in, keeping the
    /// path, the query and the Host the code named.</summary>
    private sealed class Loopback(Uri moto, Uri backend, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var named = request.RequestUri!;
            var target = named.Host.EndsWith(".amazonaws.com", StringComparison.Ordinal) ? moto
                : named.Host.EndsWith(".example", StringComparison.Ordinal) ? backend
                : throw new HttpRequestException("no loopback for " + named.Host);
            request.Headers.Host = named.Authority;
            request.RequestUri = new UriBuilder(named) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}
