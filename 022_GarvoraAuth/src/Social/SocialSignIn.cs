/*
 * HTTP clients for social sign-in. AwsSocialHttp registers a provider id_token, and YcSocialHttp
 * runs start, finish and account linking. StartAsync returns the values the server issued.
 * FinishAsync posts whatever fields the caller gives it and maps each reply to a result variant.
 * LinkAsync posts the linkTicket from a LinkRequired result together with an access token. Both
 * classes build URLs from the override or brand.ApiBase.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Auth.Yc;
using Garvora.Core.Config;

namespace Garvora.Auth.Social;

// ===== серверный канал AWS =====

public sealed class AwsSocialHttp : IAwsSocialApi
{
    private readonly string _base;
    private AuthHttp _http;

    public AwsSocialHttp(BrandInfo brand, AuthHttp http, string? baseUrl = null)
    {
        _http = http;
        // Trailing slashes are trimmed because paths are appended with a leading "/", so a base
        // ending in "/" does not produce "//".
        _base = (baseUrl ?? brand.ApiBase).TrimEnd('/');
    }

    // Тело: idToken, provider, pool и необязательное name.
    public async Task<bool> RegisterAsync(SocialProvider provider, string idToken,
        string? name, CancellationToken ct = default)
    {
        // The pool is fixed to "admin", and the provider is sent as its lowercase wire name.
        var body = new JsonObject { ["idToken"] = idToken, ["provider"] = SocialProviders.Wire(provider), ["pool"] = "admin" };
        if (!string.IsNullOrWhiteSpace(name)) body["name"] = name;
        var reply = await _http.PostJsonAsync(
            $"{_base}/auth/google-register", body, token: null, ct).ConfigureAwait(false);
        // A non-success reply becomes an IOException with the status and the server's error field,
        // so failure never shows up as false.
        if (!reply.IsSuccess)
            throw new IOException($"google-register {reply.Status}: {JsonRead.Str(reply.Json, "error")}");
        // The result is true only when alreadyExists is literally true; a missing or false field
        // returns false.
        return JsonRead.Bool(reply.Json, "alreadyExists") == true;
    }
}

// ===== yc-вход через соц-провайдера =====

public sealed class YcSocialHttp : IYcSocialApi
{
    private readonly string _base;
    private AuthHttp _http;
    private BrandInfo _brand;

    public YcSocialHttp(BrandInfo brand, AuthHttp http, string? baseUrl = null)
    {
        _brand = brand;
        _http = http;
        _base = (baseUrl ?? _brand.ApiBase).TrimEnd('/');
    }

    public async Task<YcSocialStart?> StartAsync(
        SocialProvider provider, SocialMode mode, string? redirectUri, CancellationToken ct = default)
    {
        var parts = new List<string>();
        // Parameters are added only when set; with neither, the URL has no "?" at all.
        if (mode == SocialMode.Native) parts.Add("mode=native");
        if (redirectUri is not null) parts.Add("redirectUri=" + Uri.EscapeDataString(redirectUri));
        var reply = await _http.GetAsync($"{_base}/auth/oauth/{SocialProviders.Wire(provider)}/start" + (parts.Count > 0 ? "?" + string.Join("&", parts) : ""), token: null, ct).ConfigureAwait(false);
        var j = reply.Json;
        // This check comes before the 200 test, so a 200 that carries code not_configured also
        // yields null, not a start.
        if (reply.Status is 501 || JsonRead.Str(j, "code") == "not_configured") return null;
        if (reply.Status != 200)
            throw new IOException($"oauth/{SocialProviders.Wire(provider)}/start {reply.Status} {JsonRead.Str(j, "code")}");
        // A null state throws; the other fields pass through as null.
        return new YcSocialStart(
            JsonRead.NonBlank(j, "authorizeUrl"),
            JsonRead.NonBlank(j, "state") ?? throw new IOException("start без state"),
            JsonRead.NonBlank(j, "codeVerifier"),
            JsonRead.NonBlank(j, "nonce"),
            JsonRead.NonBlank(j, "clientId"));
    }

    public async Task<YcSocialFinish> FinishAsync(SocialProvider provider,
        IReadOnlyDictionary<string, string> fields, CancellationToken ct = default)
    {
        var body = new JsonObject();
        foreach (var (k, v) in fields) body[k] = v;
        var reply = await _http.PostJsonAsync(
            $"{_base}/auth/oauth/{SocialProviders.Wire(provider)}", body, token: null, ct).ConfigureAwait(false);
        var j = reply.Json;
        var code = JsonRead.Str(j, "code") ?? "";
        if (reply.Status == 200)
        {
            var auth = JsonRead.Obj(j, "AuthenticationResult");
            // A 200 without AuthenticationResult becomes Failed("invalid_response") instead of
            // throwing.
            if (auth is null) return new YcSocialFinish.Failed("invalid_response");
            return new YcSocialFinish.SignedIn(
                YcParse.FromAuth(auth, _brand), JsonRead.Bool(j, "isNewUser") == true);
        }
        // Both 409 cases are told apart by code; a 409 with any other code falls through to
        // Failed.
        if (reply.Status == 409 && code == "identity_link_required")
            return new YcSocialFinish.LinkRequired(
                JsonRead.Str(j, "email") ?? "", JsonRead.Str(j, "linkTicket") ?? "");
        if (reply.Status == 409 && code == "identity_linked_elsewhere")
            return new YcSocialFinish.LinkedElsewhere();
        if (reply.Status == 501 || code == "not_configured")
            return new YcSocialFinish.NotConfigured();
        // The failure carries the server code, or http_<status> when the code is empty; for
        // example, a bare 500 gives "http_500".
        return new YcSocialFinish.Failed(code.Length > 0 ? code : $"http_{reply.Status}");
    }

    public async Task<LinkResult> LinkAsync(string accessToken, string ticket, CancellationToken ct = default)
    {
        var reply = await _http.PostJsonAsync(
            $"{_base}/auth/oauth/link",
            new JsonObject { ["linkTicket"] = ticket },
            accessToken,
            ct).ConfigureAwait(false);
        var code = JsonRead.Str(reply.Json, "code") ?? "";
        if (reply.Status == 200) return new LinkResult.Linked();
        if (code == "link_ticket_invalid") return new LinkResult.Expired();
        // link_ticket_invalid is checked first, so it wins even on a 401; a 401 with no code maps
        // to ReauthRequired.
        if (code == "reauth_required" || reply.Status == 401) return new LinkResult.ReauthRequired();
        if (code == "identity_linked_elsewhere") return new LinkResult.LinkedElsewhere();
        // This uses the same fallback as FinishAsync: the server code, else http_<status>.
        return new LinkResult.Failed(code.Length > 0 ? code : $"http_{reply.Status}");
    }
}
