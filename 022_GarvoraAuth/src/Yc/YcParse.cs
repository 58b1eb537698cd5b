/*
 * Turns JSON bodies from the API gateway into token, profile and login-code records. Tokens and
 * LoginCode each locate an auth object and hand it to FromAuth. FromAuth demands IdToken and
 * AccessToken and stamps the result with the brand's domain and the Yc circuit. When required
 * pieces are missing, these methods throw YcAuthException with "invalid_response".
 */
using System.Text.Json.Nodes;


namespace Garvora.Auth.Yc;

/// <summary>
/// Разбор ответов API-шлюза в токены/кабинет.
/// </summary>
public static class YcParse
{
    /// <summary>Тело с <c>{ AuthenticationResult: {...} }</c> → токены.</summary>
    public static Tokens.AuthTokens Tokens(JsonObject? body, Core.Config.BrandInfo brand,
        string? fallbackRefreshToken = null)
    {
        var auth = Net.JsonRead.Obj(body, "AuthenticationResult")
            ?? throw new YcAuthException("invalid_response", "missing AuthenticationResult");
        return FromAuth(auth, brand, fallbackRefreshToken);
    }

    public static Tokens.AuthTokens FromAuth(JsonObject auth, Core.Config.BrandInfo brand, string? fallbackRefreshToken = null)
    {
        // A missing id or access token is fatal, but a missing RefreshToken falls back to
        // fallbackRefreshToken, which may itself be null.
        var idToken = Net.JsonRead.NonBlank(auth, "IdToken");
        var accessToken = Net.JsonRead.NonBlank(auth, "AccessToken");
        if (idToken is null || accessToken is null)
            throw new YcAuthException("invalid_response", "auth result without tokens");
        return new Tokens.AuthTokens
        {
            IdToken = idToken,
            AccessToken = accessToken,
            RefreshToken = Net.JsonRead.NonBlank(auth, "RefreshToken") ?? fallbackRefreshToken,
            ClientId = "yc:" + brand.Domain,
            UserPoolId = "yc:" + brand.Domain,
            Circuit = Garvora.Auth.Tokens.CircuitWire.Yc,
            BrandDomain = brand.Domain,
        };
    }

    /// <summary>
    /// A missing userId or email becomes an empty string and a missing emailVerified becomes false,
    /// so those fields are never null; status and active owner/role stay nullable.
    /// </summary>
    public static YcMe Me(JsonObject? body) => new(
        UserId: Net.JsonRead.Str(body, "userId") ?? "",
        Email: Net.JsonRead.Str(body, "email") ?? "",
        EmailVerified: Net.JsonRead.Bool(body, "emailVerified") ?? false,
        Status: Net.JsonRead.Str(body, "status"),
        ActiveOwner: Net.JsonRead.NonBlank(body, "activeOwner"),
        ActiveRole: Net.JsonRead.NonBlank(body, "activeRole"));

    /// <summary>
    /// Tokens here sit under authResult.tokens rather than AuthenticationResult, and FromAuth gets
    /// no fallback refresh token; a missing user id or email becomes an empty string.
    /// </summary>
    public static YcLoginCodeResult LoginCode(JsonObject? body, Core.Config.BrandInfo brand)
    {
        var authObj = Net.JsonRead.Obj(body, "authResult");
        var tokensObj = Net.JsonRead.Obj(authObj, "tokens")
            ?? throw new YcAuthException("invalid_response", "missing authResult.tokens");
        var userObj = Net.JsonRead.Obj(body, "user");
        var user = new YcUser(
            UserId: Net.JsonRead.Str(userObj, "userId") ?? "",
            Email: Net.JsonRead.Str(userObj, "email") ?? "");
        return new YcLoginCodeResult(
            User: user,
            Tokens: FromAuth(tokensObj, brand),
            TargetPage: Net.JsonRead.NonBlank(body, "targetPage"),
            RestrictNavigation: Net.JsonRead.Bool(body, "restrictNavigation") ?? false,
            OrderStatusFilters: Net.JsonRead.Strings(body, "orderStatusFilter"),
            OrderDisplayMode: Net.JsonRead.NonBlank(body, "orderDisplayMode"));
    }
}
