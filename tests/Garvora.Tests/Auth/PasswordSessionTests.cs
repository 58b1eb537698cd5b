using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Auth.Net;
using Garvora.Auth.Screens;
using Garvora.Auth.Session;
using Garvora.Core.Platform;
using Garvora.Tests.Support;

namespace Garvora.Tests.Auth;

public sealed class PasswordSessionTests
{
    [Fact]
    public async Task PasswordSignInGivesASessionThatRestoresAfterARestartAndSignsOut()
    {
        await using var moto = await Moto.StartAsync();
        var (clientId, email, password) = await UserPoolAsync(moto);
        var secrets = new MemorySecretStore();
        var http = AuthHttp.CreateDefault();
        var idp = new CognitoIdpClient(http, moto.Url.ToString());
        var sessions = new SessionManager(secrets, http, idp, new CognitoIdentityClient(http, moto.Url.ToString()));

        sessions.AdoptTokens(await idp.InitiateUserPasswordAsync(clientId, email, password));

        var restarted = new SessionManager(secrets, AuthHttp.CreateDefault(), idp);
        await restarted.RestoreAsync();
        Assert.True(await restarted.IsSignedInAsync());
        Assert.Equal(email, await restarted.CurrentEmailAsync());

        restarted.ClearSession();
        Assert.False(await new SessionManager(secrets, http, idp).IsSignedInAsync());
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAsInvalidCredentials()
    {
        await using var moto = await Moto.StartAsync();
        var (clientId, email, _) = await UserPoolAsync(moto);
        var idp = new CognitoIdpClient(AuthHttp.CreateDefault(), moto.Url.ToString());

        var e = await Assert.ThrowsAsync<CognitoApiException>(() => idp.InitiateUserPasswordAsync(clientId, email, "Wrong-pass-1"));

        Assert.Equal(SignInMessageKind.InvalidCredentials, SignInFlow.KindOf(e, totp: false));
    }

    /// <summary>A user pool with one confirmed user and an app client that allows USER_PASSWORD_AUTH.</summary>
    private static async Task<(string ClientId, string Email, string Password)> UserPoolAsync(Moto moto)
    {
        using var http = new HttpClient();
        async Task<JsonObject> Call(string action, JsonObject body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, moto.Url)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/x-amz-json-1.1"),
            };
            request.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService." + action);
            request.Headers.TryAddWithoutValidation("Authorization",
                "AWS4-HMAC-SHA256 Credential=test/20240101/us-east-1/cognito-idp/aws4_request, SignedHeaders=host, Signature=x");
            var reply = await http.SendAsync(request);
            var text = await reply.Content.ReadAsStringAsync();
            Assert.True(reply.IsSuccessStatusCode, text);
            return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        var poolId = (string)(await Call("CreateUserPool", new JsonObject { ["PoolName"] = "owners" }))["UserPool"]!["Id"]!;
        var clientId = (string)(await Call("CreateUserPoolClient", new JsonObject
        {
            ["UserPoolId"] = poolId, ["ClientName"] = "windows",
            ["ExplicitAuthFlows"] = new JsonArray("ALLOW_USER_PASSWORD_AUTH", "ALLOW_REFRESH_TOKEN_AUTH"),
        }))["UserPoolClient"]!["ClientId"]!;
        const string email = "owner@example.com", password = "Right-pass-1";
        await Call("AdminCreateUser", new JsonObject
        {
            ["UserPoolId"] = poolId, ["Username"] = email, ["MessageAction"] = "SUPPRESS",
            ["UserAttributes"] = new JsonArray(new JsonObject { ["Name"] = "email", ["Value"] = email }),
        });
        await Call("AdminSetUserPassword", new JsonObject
        {
            ["UserPoolId"] = poolId, ["Username"] = email, ["Password"] = password, ["Permanent"] = true,
        });
        return (clientId, email, password);
    }
}
