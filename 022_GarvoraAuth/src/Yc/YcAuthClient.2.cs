/*
 * Sends yc-auth account requests as JSON over the shared AuthHttp transport and turns each reply
 * into tokens, a registration, a login-code result or a profile. Every POST goes through
 * PostAsync, which joins the trimmed base URL with a fixed path and passes the reply to Ensure;
 * MeAsync calls GetAsync directly but also goes through Ensure. Ensure is the one failure gate,
 * turning any non-success status into a YcAuthException. Parsing is left to YcParse with the brand
 * given at construction, and no state changes between calls.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth.Yc;

/// <summary>
/// Email/password auth + login-code login against yc-auth. Stateless (no tokens stored) — callers use
/// the returned <see cref="AuthTokens"/> and persist/refresh them themselves.
/// </summary>
public sealed class YcAuthClient : IYcAuthApi {
    readonly AuthHttp _http;
    readonly string _base;

    public YcAuthClient(BrandInfo brand, AuthHttp http, string? baseUrl = null) {
        Brand = brand;
        _http = http;
        _base = (baseUrl ?? brand.ApiBase).TrimEnd('/');
    }

    public BrandInfo Brand { get; }

    public async Task<AuthTokens> LoginAsync(string email, string password, string? ownerId = null, CancellationToken ct = default) {
        var body = new JsonObject { ["email"] = email, ["password"] = password };
        // ownerId is sent only when non-blank; null, "" or whitespace leaves the field out
        // entirely.
        if (!string.IsNullOrWhiteSpace(ownerId)) body["ownerId"] = ownerId;
        var obj = await PostAsync("/auth/login", body, null, ct).ConfigureAwait(false);
        return YcParse.Tokens(obj, Brand);
    }

    public async Task<AuthTokens> RegisterAsync(string email, string password, CancellationToken ct = default) {
        var body = new JsonObject { ["email"] = email, ["password"] = password };
        var obj = await PostAsync("/auth/register", body, null, ct).ConfigureAwait(false);
        return YcParse.Tokens(obj, Brand);
    }

    /// <summary>Same as <see cref="RegisterAsync"/> for email; sends optional <c>lang</c> and reports whether the email is verified.</summary>
    public async Task<YcRegistration> RegisterOwnerAsync(string email, string password, string? lang, CancellationToken ct = default) {
        var body = new JsonObject { ["email"] = email, ["password"] = password };
        if (!string.IsNullOrWhiteSpace(lang)) body["lang"] = lang;
        var obj = await PostAsync("/auth/register", body, null, ct).ConfigureAwait(false);
        // A null from JsonRead.Bool for emailVerified is treated as not verified.
        return new YcRegistration(YcParse.Tokens(obj, Brand), JsonRead.Bool(obj, "emailVerified") ?? false);
    }

    public async Task<AuthTokens> RefreshAsync(string refreshToken, string? ownerId = null, CancellationToken ct = default) {
        var body = new JsonObject { ["refreshToken"] = refreshToken };
        if (!string.IsNullOrWhiteSpace(ownerId)) body["ownerId"] = ownerId;
        var obj = await PostAsync("/auth/refresh", body, null, ct).ConfigureAwait(false);
        return YcParse.Tokens(obj, Brand);
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default) {
        await PostAsync("/auth/logout", new JsonObject { ["refreshToken"] = refreshToken }, null, ct).ConfigureAwait(false);
    }

    /// <summary>Exchange a login code (with optional PIN), sending the client identity header.</summary>
    public async Task<YcLoginCodeResult> LoginWithCodeAsync(string code, string? pin = null,
        CancellationToken ct = default) {
        // The code is upper-cased first, so "ab12cd" and "AB12CD" reach the server the same; this
        // is the only call that adds the ClientIdentity header.
        var body = new JsonObject { ["code"] = code.ToUpperInvariant() };
        if (!string.IsNullOrWhiteSpace(pin)) body["pin"] = pin;
        var obj = await PostAsync("/auth/login-code", body, null, ct, ClientIdentity.Headers()).ConfigureAwait(false);
        return YcParse.LoginCode(obj, Brand);
    }

    public async Task<YcMe> MeAsync(string accessToken, CancellationToken ct = default) {
        // The access token goes as the bearer, and a failure status throws through the same Ensure
        // as the POSTs.
        var obj = Ensure(await _http.GetAsync($"{_base}/auth/me", accessToken, ct).ConfigureAwait(false));
        return YcParse.Me(obj);
    }

    public async Task PasswordForgotAsync(string email, string? lang = null, CancellationToken ct = default) {
        var body = new JsonObject { ["email"] = email };
        if (!string.IsNullOrWhiteSpace(lang)) body["lang"] = lang;
        await PostAsync("/auth/password/forgot", body, null, ct).ConfigureAwait(false);
    }

    public async Task PasswordResetAsync(string email, string code, string newPassword, CancellationToken ct = default) {
        await PostAsync("/auth/password/reset", new JsonObject { ["email"] = email, ["code"] = code, ["newPassword"] = newPassword }, null, ct).ConfigureAwait(false);
    }

    public async Task<bool> ConfirmEmailAsync(string email, string code, CancellationToken ct = default) {
        // Any failure status throws in Ensure, so reaching here means the email is confirmed.
        await PostAsync("/auth/confirm-email", new JsonObject { ["email"] = email, ["code"] = code }, null, ct).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> ResendConfirmEmailAsync(string? accessToken, string? lang, CancellationToken ct = default) {
        var body = new JsonObject();
        if (!string.IsNullOrWhiteSpace(lang)) body["lang"] = lang;
        // Unlike the other POSTs, this one forwards the caller's access token as the bearer.
        var obj = await PostAsync("/auth/confirm-email/resend", body, accessToken, ct).ConfigureAwait(false);
        // A null from JsonRead.Bool for "sent" is reported as false.
        return JsonRead.Bool(obj, "sent") ?? false;
    }
    // ---- helpers ---------------------------------------------------------

    async Task<JsonObject> PostAsync(string path, JsonObject payload, string? bearer, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null) {
        var r = await _http.PostJsonAsync(_base + path, payload, bearer, ct, headers).ConfigureAwait(false);
        return Ensure(r);
    }

    static JsonObject Ensure(AuthReply r) {
        if (!r.IsSuccess) {
            // Retry-After is read only as whole seconds after trimming, so " 30 " gives 30; a date
            // form or a missing header fails TryParse and gives null.
            int? retry = int.TryParse(r.Header("Retry-After")?.Trim(), out var s) ? s : default(int?);
            throw YcAuthException.Parse(r.Status, r.Text, retry);
        }
        // A successful reply with an empty body, such as a 204, becomes an empty object; a
        // non-empty body that did not parse as JSON throws invalid_response with the reply's
        // status.
        return r.Json ?? (r.Body.Length == 0
            ? new JsonObject()
            : throw new YcAuthException("invalid_response", "malformed JSON response body", r.Status));
    }
}
