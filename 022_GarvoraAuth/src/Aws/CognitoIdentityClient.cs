using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Core.Config;

namespace Garvora.Auth.Aws;

/// <summary>The SigV4 key material from a Cognito Identity Pool. The expiry is in epoch
/// seconds. <see cref="ToString"/> leaves the keys out.</summary>
public sealed record AwsCredentials(
    string AccessKeyId,
    string SecretKey,
    string SessionToken,
    long ExpirationEpochSec) {
    /// <summary>
    /// A record's generated ToString would print every member, so it is overridden to show only the
    /// expiry.
    /// </summary>
    public override string ToString() => $"AwsCredentials(exp={ExpirationEpochSec})";
}

/// <summary>
/// Cognito Identity client: <c>GetId</c> plus <c>GetCredentialsForIdentity</c>, the two-call
/// exchange of a user-pool id token for short-lived AWS credentials. Both calls are unsigned
/// and carry the id token in the body. The caller injects the <see cref="AuthHttp" />.<br/>
/// A pool lives at one regional endpoint, so <see cref="ForRegion"/> re-targets the client.
/// </summary>
public sealed class CognitoIdentityClient {
    /// <summary>The home-region endpoint.</summary>
    public const string DefaultEndpoint = "https://cognito-identity.us-east-1.amazonaws.com/";

    /// <summary>The regional endpoint an AWS region serves Cognito Identity from.</summary>
    public static string EndpointOf(string region) => "https://cognito-identity." + region + ".amazonaws.com/";

    private readonly AuthHttp _http;
    private readonly string _endpoint;
    private readonly string _homeEndpoint;
    private readonly Func<string, string> _regionEndpoint;

    /// <summary>A client on <paramref name="endpoint"/>. Only the default endpoint moves to a
    /// pool's regional endpoint; any other endpoint serves every region.</summary>
    public CognitoIdentityClient(AuthHttp http, string endpoint = DefaultEndpoint)
        : this(http, endpoint, endpoint, endpoint == DefaultEndpoint ? EndpointOf : _ => endpoint) { }

    private CognitoIdentityClient(AuthHttp http, string endpoint, string homeEndpoint,
        Func<string, string> regionEndpoint) {
        _http = http;
        _endpoint = endpoint;
        _homeEndpoint = homeEndpoint;
        _regionEndpoint = regionEndpoint;
    }

    public string Endpoint => _endpoint;

    /// <summary>The client targeted at <paramref name="region"/>. A blank or <c>us-east-1</c>
    /// region resets to the home endpoint.</summary>
    public CognitoIdentityClient ForRegion(string region) =>
        string.IsNullOrWhiteSpace(region) || region == "us-east-1"
            ? _endpoint == _homeEndpoint ? this : new(_http, _homeEndpoint, _homeEndpoint, _regionEndpoint)
            : new(_http, _regionEndpoint(region), _homeEndpoint, _regionEndpoint);

    /// <summary>The region a pool's id names (<c>us-east-1:</c> → <c>us-east-1</c>); blank when
    /// the id carries none.</summary>
    public static string RegionOfIdentityPool(string identityPoolId) {
        if (string.IsNullOrWhiteSpace(identityPoolId)) return "";
        // A missing colon or a leading colon both give blank: "us-east-1:abc" yields "us-east-1",
        // ":abc" yields "".
        var colon = identityPoolId.IndexOf(':');
        return colon <= 0 ? "" : identityPoolId[..colon];
    }

    /// <summary>Id token → identity id. Throws when the reply has no identity id.</summary>
    public async Task<string> GetIdAsync(string identityPoolId, string userPoolId,
                                         string idToken, CancellationToken ct = default) {
        var reply = await PostAsync("GetId",
            new JsonObject { ["IdentityPoolId"] = identityPoolId, ["Logins"] = Logins(userPoolId, idToken) }, ct)
            .ConfigureAwait(false);
        return JsonRead.NonBlank(CognitoIdpClient.BodyOf(reply), "IdentityId")
            ?? throw new CognitoApiException("InvalidResponse", "GetId: missing IdentityId");
    }

    /// <summary>Identity → SigV4 credentials; <see cref="AwsCredentials.ExpirationEpochSec"/>
    /// is unix seconds, 0 when the reply's expiration does not parse. Throws when the reply
    /// lacks the credentials or any key.</summary>
    public async Task<AwsCredentials> GetCredentialsForIdentityAsync(string identityId, string userPoolId,
                                                                     string idToken, CancellationToken ct = default) {
        var reply = await PostAsync("GetCredentialsForIdentity",
            new JsonObject { ["IdentityId"] = identityId, ["Logins"] = Logins(userPoolId, idToken) }, ct)
            .ConfigureAwait(false);
        var creds = JsonRead.Obj(CognitoIdpClient.BodyOf(reply), "Credentials")
            ?? throw new CognitoApiException("InvalidResponse", "GetCredentialsForIdentity: missing Credentials");
        // Expiration may arrive as a JSON number or a quoted string. Trimming quotes handles both.
        // Fractions are truncated, so 12345.9 becomes 12345. A missing or unparsable value gives
        // 0. The invariant culture keeps '.' as the decimal point.
        var expiration = double.TryParse((creds["Expiration"]?.ToJsonString() ?? "0").Trim('"'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? (long)seconds : 0L;
        // Arguments run left to right, so the first missing key is the one reported.
        return new(
            JsonRead.NonBlank(creds, "AccessKeyId") ?? throw new CognitoApiException("InvalidResponse", "no AccessKeyId"),
            JsonRead.NonBlank(creds, "SecretKey") ?? throw new CognitoApiException("InvalidResponse", "no SecretKey"),
            JsonRead.NonBlank(creds, "SessionToken") ?? throw new CognitoApiException("InvalidResponse", "no SessionToken"),
            expiration);
    }

    /// <summary>The Logins-map key Cognito Identity expects for a Cognito-IDP user pool: the
    /// provider host of the pool's own region, <c>cognito-idp.{region}.amazonaws.com/{pool}</c>,
    /// with <c>us-east-1</c> when the pool id names no region.</summary>
    public static string LoginsKey(string userPoolId) {
        var region = Brands.RegionOfPool(userPoolId);
        // The key depends only on the user pool id, so ForRegion never changes it.
        return "cognito-idp." + (region.Length > 0 ? region : "us-east-1") + ".amazonaws.com/" + userPoolId;
    }

    private static JsonObject Logins(string userPoolId, string idToken) =>
        new() { [LoginsKey(userPoolId)] = idToken };

    /// <summary>Both calls go out unsigned as AWS JSON 1.1 POSTs to the current endpoint.</summary>
    private Task<AuthReply> PostAsync(string action, JsonObject payload, CancellationToken ct) =>
        _http.SendAsync(HttpMethod.Post, _endpoint, Encoding.UTF8.GetBytes(payload.ToJsonString()),
            "application/x-amz-json-1.1", null,
            new Dictionary<string, string> { ["X-Amz-Target"] = "AWSCognitoIdentityService." + action }, ct);
}
