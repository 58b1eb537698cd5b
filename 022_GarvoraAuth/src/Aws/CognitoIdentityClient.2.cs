/*
 * Obtains an identity id and then temporary AWS credentials for a signed-in user. Both public
 * calls build a JSON payload carrying the same Logins map and send it through PostAsync. They
 * unwrap the reply with CognitoIdpClient.BodyOf and throw CognitoApiException("InvalidResponse",
 * …) when a required field is missing. The identity id returned by GetIdAsync is the input
 * GetCredentialsForIdentityAsync expects.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Auth.Aws;

/// <summary>
/// Exchanges a Cognito IdP ID token for temporary AWS credentials via
/// <c>cognito-identity.us-east-1</c> (GetId + GetCredentialsForIdentity).
/// </summary>
public sealed class CognitoIdentityClient
{
    public const string DefaultEndpoint = "https://cognito-identity.us-east-1.amazonaws.com/";

    private readonly AuthHttp _http;
    private readonly string _endpoint;

    public CognitoIdentityClient(AuthHttp http, string endpoint = DefaultEndpoint)
    {
        _http = http;
        _endpoint = endpoint;
    }

    public async Task<string> GetIdAsync(string identityPoolId, string userPoolId, string idToken,
        CancellationToken ct = default)
    {
        var bodyObj = CognitoIdpClient.BodyOf(await PostAsync("GetId", new JsonObject
        {
            ["IdentityPoolId"] = identityPoolId,
            ["Logins"] = Logins(userPoolId, idToken),
        }, ct).ConfigureAwait(false));
        // A missing or blank IdentityId fails the call instead of returning an empty id.
        return JsonRead.NonBlank(bodyObj, "IdentityId")
            ?? throw new CognitoApiException("InvalidResponse", "GetId: missing IdentityId");
    }

    public async Task<AwsCredentials> GetCredentialsForIdentityAsync(string identityId,
        string userPoolId, string idToken, CancellationToken ct = default)
    {
        var bodyObj = CognitoIdpClient.BodyOf(await PostAsync("GetCredentialsForIdentity", new JsonObject
        {
            ["IdentityId"] = identityId,
            ["Logins"] = Logins(userPoolId, idToken),
        }, ct).ConfigureAwait(false));
        // The Credentials object and each of its three string fields are required; the first one
        // missing throws.
        var c = JsonRead.Obj(bodyObj, "Credentials")
            ?? throw new CognitoApiException("InvalidResponse", "GetCredentialsForIdentity: missing Credentials");
        // Expiration is in seconds, as a number or a quoted number on the wire.
        var expJson = c["Expiration"]?.ToJsonString() ?? "0";
        // If Expiration is absent, expJson is "0", giving 0. Text that won't parse also gives 0.
        // The cast truncates, so 3600.9 becomes 3600.
        var expSec = double.TryParse(expJson.Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var exp)
            ? (long)exp
            : 0L;
        return new AwsCredentials(
            JsonRead.NonBlank(c, "AccessKeyId") ?? throw new CognitoApiException("InvalidResponse", "no AccessKeyId"),
            JsonRead.NonBlank(c, "SecretKey") ?? throw new CognitoApiException("InvalidResponse", "no SecretKey"),
            JsonRead.NonBlank(c, "SessionToken") ?? throw new CognitoApiException("InvalidResponse", "no SessionToken"),
            expSec);
    }

    /// <summary>
    /// The provider key joins the fixed user-pool host with the pool id, so pool "abc" maps
    /// "cognito-idp.us-east-1.amazonaws.com/abc" to the ID token.
    /// </summary>
    private static JsonObject Logins(string userPoolId, string idToken) => new()
    {
        ["cognito-idp.us-east-1.amazonaws.com/" + userPoolId] = idToken,
    };

    /// <summary>
    /// The X-Amz-Target header selects the operation, for example action "GetId" sends
    /// AWSCognitoIdentityService.GetId. The body is UTF-8 JSON sent as amz-json 1.1.
    /// </summary>
    private Task<AuthReply> PostAsync(string action, JsonObject payload, CancellationToken ct) =>
        _http.SendAsync(HttpMethod.Post, _endpoint,
            Encoding.UTF8.GetBytes(payload.ToJsonString()),
            contentType: "application/x-amz-json-1.1",
            headers: new Dictionary<string, string> { ["X-Amz-Target"] = "AWSCognitoIdentityService." + action },
            ct: ct);
}
