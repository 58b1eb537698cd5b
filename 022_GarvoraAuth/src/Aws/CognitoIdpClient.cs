using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth.Aws;

/// <summary>
/// Cognito user-pool client (AWS JSON 1.1, unsigned): password and refresh sign-in, the
/// software-token MFA answer, the custom (provider id-token) challenge, sign-up and its
/// confirmation, the forgotten-password pair, user attributes and token revocation. The caller
/// injects the <see cref="AuthHttp"/> and the endpoint; a pool lives at one regional endpoint,
/// so <see cref="For(string?)"/> re-targets the client at the pool's own region.
/// </summary>
public sealed class CognitoIdpClient {
    /// <summary>The home-region endpoint.</summary>
    public const string DefaultEndpoint = "https://cognito-idp.us-east-1.amazonaws.com/";

    /// <summary>The regional endpoint an AWS region serves Cognito user pools from.</summary>
    public static string EndpointOf(string region) => "https://cognito-idp." + region + ".amazonaws.com/";

    private readonly AuthHttp _http;
    private readonly string _endpoint;
    private readonly string _homeEndpoint;
    private readonly Func<string, string> _regionEndpoint;

    /// <summary>A client on <paramref name="endpoint"/>. Only the default endpoint moves to a
    /// pool's regional endpoint; any other endpoint serves every region.</summary>
    public CognitoIdpClient(AuthHttp http, string endpoint = DefaultEndpoint)
        : this(http, endpoint, endpoint, endpoint == DefaultEndpoint ? EndpointOf : _ => endpoint) { }

    private CognitoIdpClient(AuthHttp http, string endpoint, string homeEndpoint,
        Func<string, string> regionEndpoint) {
        _http = http;
        _endpoint = endpoint;
        _homeEndpoint = homeEndpoint;
        _regionEndpoint = regionEndpoint;
    }

    /// <summary>The client for the pool <paramref name="userPoolId"/> names; a blank or
    /// <c>us-east-1</c> pool stays on the home endpoint.</summary>
    public CognitoIdpClient For(string? userPoolId) {
        var region = Brands.RegionOfPool(userPoolId);
        return region.Length == 0 || region == "us-east-1"
            ? _endpoint == _homeEndpoint ? this : new(_http, _homeEndpoint, _homeEndpoint, _regionEndpoint)
            : new(_http, _regionEndpoint(region), _homeEndpoint, _regionEndpoint);
    }

    /// <summary>The client for the brand's own user pool.</summary>
    public CognitoIdpClient For(BrandInfo brand) => For(brand.UserPoolId);

    /// <summary>USER_PASSWORD_AUTH. Throws <see cref="CognitoChallengeException"/> when the pool
    /// asks for a challenge (e.g. the authenticator code) instead of issuing tokens.</summary>
    public Task<AuthTokens> InitiateUserPasswordAsync(string clientId, string username, string password,
        CancellationToken ct = default) =>
        AuthAsync("InitiateAuth", new JsonObject {
            ["AuthFlow"] = "USER_PASSWORD_AUTH", ["ClientId"] = clientId,
            ["AuthParameters"] = new JsonObject { ["USERNAME"] = username, ["PASSWORD"] = password },
        }, clientId, null, ct);

    /// <summary>REFRESH_TOKEN_AUTH; the reply carries no refresh token, so the one sent is kept.</summary>
    public Task<AuthTokens> InitiateRefreshAsync(string clientId, string refreshToken, CancellationToken ct = default) =>
        AuthAsync("InitiateAuth", new JsonObject {
            ["AuthFlow"] = "REFRESH_TOKEN_AUTH", ["ClientId"] = clientId,
            ["AuthParameters"] = new JsonObject { ["REFRESH_TOKEN"] = refreshToken },
        }, clientId, refreshToken, ct);

    /// <summary>Answers SOFTWARE_TOKEN_MFA with the authenticator code.</summary>
    public Task<AuthTokens> RespondToSoftwareTokenMfaAsync(string clientId, string username, string session,
        string code, CancellationToken ct = default) =>
        AuthAsync("RespondToAuthChallenge", new JsonObject {
            ["ChallengeName"] = CognitoChallengeException.SoftwareTokenMfa, ["ClientId"] = clientId, ["Session"] = session,
            ["ChallengeResponses"] = new JsonObject { ["USERNAME"] = username, ["SOFTWARE_TOKEN_MFA_CODE"] = code },
        }, clientId, null, ct);

    /// <summary>CUSTOM_AUTH: starts the custom challenge for <paramref name="username"/>.</summary>
    public async Task<CustomChallenge> StartCustomChallengeAsync(string clientId, string username,
        CancellationToken ct = default) {
        var body = BodyOf(await PostAsync("InitiateAuth", new JsonObject {
            ["AuthFlow"] = "CUSTOM_AUTH", ["ClientId"] = clientId,
            ["AuthParameters"] = new JsonObject { ["USERNAME"] = username },
        }, ct).ConfigureAwait(false));
        return new CustomChallenge(JsonRead.NonBlank(body, "Session")
            ?? throw new CognitoApiException("InvalidResponse", "InitiateAuth: missing Session"), username);
    }

    /// <summary>Answers the custom challenge and returns the tokens.</summary>
    public Task<AuthTokens> AnswerCustomChallengeAsync(string clientId, CustomChallenge challenge, string answer,
        CancellationToken ct = default) =>
        AuthAsync("RespondToAuthChallenge", new JsonObject {
            ["ChallengeName"] = "CUSTOM_CHALLENGE", ["ClientId"] = clientId, ["Session"] = challenge.Session,
            ["ChallengeResponses"] = new JsonObject { ["USERNAME"] = challenge.Username, ["ANSWER"] = answer },
        }, clientId, null, ct);

    public async Task<SignUpResult> SignUpAsync(string clientId, string username, string password,
        IReadOnlyDictionary<string, string> attributes, CancellationToken ct = default) {
        var attrs = new JsonArray();
        foreach (var (name, value) in attributes) attrs.Add(new JsonObject { ["Name"] = name, ["Value"] = value });
        var body = BodyOf(await PostAsync("SignUp", new JsonObject {
            ["ClientId"] = clientId, ["Username"] = username, ["Password"] = password, ["UserAttributes"] = attrs,
        }, ct).ConfigureAwait(false));
        return new SignUpResult(JsonRead.Str(body, "UserSub") ?? "", JsonRead.Bool(body, "UserConfirmed") ?? false);
    }

    public async Task ConfirmSignUpAsync(string clientId, string username, string code, CancellationToken ct = default) =>
        BodyOf(await PostAsync("ConfirmSignUp", new JsonObject {
            ["ClientId"] = clientId, ["Username"] = username, ["ConfirmationCode"] = code,
        }, ct).ConfigureAwait(false));

    public async Task ForgotPasswordAsync(string clientId, string username, CancellationToken ct = default) =>
        BodyOf(await PostAsync("ForgotPassword", new JsonObject {
            ["ClientId"] = clientId, ["Username"] = username,
        }, ct).ConfigureAwait(false));

    public async Task ConfirmForgotPasswordAsync(string clientId, string username, string code, string newPassword,
        CancellationToken ct = default) =>
        BodyOf(await PostAsync("ConfirmForgotPassword", new JsonObject {
            ["ClientId"] = clientId, ["Username"] = username, ["ConfirmationCode"] = code, ["Password"] = newPassword,
        }, ct).ConfigureAwait(false));

    /// <summary>The signed-in user's attributes by name (e.g. <c>email</c>).</summary>
    public async Task<IReadOnlyDictionary<string, string>> GetUserAttributesAsync(string accessToken,
        CancellationToken ct = default) {
        var body = BodyOf(await PostAsync("GetUser", new JsonObject { ["AccessToken"] = accessToken }, ct)
            .ConfigureAwait(false));
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (body?["UserAttributes"] is JsonArray list)
            foreach (var a in list.OfType<JsonObject>())
                if (JsonRead.Str(a, "Name") is { } n) result[n] = JsonRead.Str(a, "Value") ?? "";
        return result;
    }

    public async Task RevokeTokenAsync(string clientId, string refreshToken, CancellationToken ct = default) =>
        BodyOf(await PostAsync("RevokeToken", new JsonObject { ["ClientId"] = clientId, ["Token"] = refreshToken }, ct)
            .ConfigureAwait(false));

    /// <summary>The reply's JSON body; a non-2xx reply throws its <see cref="CognitoApiException"/>.</summary>
    public static JsonObject? BodyOf(AuthReply reply) =>
        reply.IsSuccess ? reply.Json : throw CognitoApiException.Parse(reply.Status, reply.Text);

    /// <summary>An auth call: tokens from <c>AuthenticationResult</c>, or the challenge thrown.</summary>
    private async Task<AuthTokens> AuthAsync(string action, JsonObject payload, string clientId,
        string? keepRefresh, CancellationToken ct) {
        var body = BodyOf(await PostAsync(action, payload, ct).ConfigureAwait(false));
        var result = JsonRead.Obj(body, "AuthenticationResult");
        if (result is null) {
            var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            if (JsonRead.Obj(body, "ChallengeParameters") is { } p)
                foreach (var (k, _) in p) if (JsonRead.Str(p, k) is { } v) parameters[k] = v;
            throw new CognitoChallengeException(JsonRead.Str(body, "ChallengeName") ?? "",
                JsonRead.Str(body, "Session") ?? "", parameters);
        }
        var idToken = JsonRead.NonBlank(result, "IdToken")
            ?? throw new CognitoApiException("InvalidResponse", action + ": missing IdToken");
        var issuer = Core.Net.Jwt.Claim(idToken, "iss") ?? "";
        return new AuthTokens {
            IdToken = idToken,
            AccessToken = JsonRead.NonBlank(result, "AccessToken")
                ?? throw new CognitoApiException("InvalidResponse", action + ": missing AccessToken"),
            RefreshToken = JsonRead.NonBlank(result, "RefreshToken") ?? keepRefresh,
            ClientId = clientId,
            UserPoolId = issuer[(issuer.LastIndexOf('/') + 1)..],
        };
    }

    private Task<AuthReply> PostAsync(string action, JsonObject payload, CancellationToken ct) =>
        _http.SendAsync(HttpMethod.Post, _endpoint, Encoding.UTF8.GetBytes(payload.ToJsonString()),
            "application/x-amz-json-1.1", null,
            new Dictionary<string, string> { ["X-Amz-Target"] = "AWSCognitoIdentityProviderService." + action }, ct);
}
