using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth.Yc;

/// <summary>Client for the branch accounts gateway (staff + owner powers).</summary>
public sealed class YcAuthClient : IYcAuthApi
{
    private readonly AuthHttp _http;
    private readonly string _base;

    /// <summary>UTF-8 byte floor for a new password: checked by the client BEFORE the request
    /// (register/reset) — a 7-byte password is rejected here, it never reaches the
    /// server.</summary>
    private const int MinPasswordBytes = 8;

    /// <param name="brand">The brand this client is bound to — from <c>config.json</c>, never
    /// an argument (a string passed at a call site would be the wrong-brand bug).</param>
    public YcAuthClient(BrandInfo brand, AuthHttp http, string? baseUrl = null)
    {
        Brand = brand;
        _http = http;
        // Trimmed so the "/auth/..." paths appended below never produce a double slash.
        _base = (baseUrl ?? brand.ApiBase).TrimEnd('/');
    }

    public BrandInfo Brand { get; }

    public async Task<AuthTokens> LoginAsync(
        string email, string password, string? ownerId = null, CancellationToken ct = default)
    {
        // Pre-flight challenge-grab: the service returns the SRP challenge; 404 = pre-SRP
        // deployment → legacy plaintext body.
        var challenge = await SrpInitAsync(email, ct).ConfigureAwait(false);
        // Only a 404 from init falls back to plaintext. Any other failure has already thrown.
        if (challenge is null)
            return await LegacyLoginAsync(email, password, ownerId, ct).ConfigureAwait(false);

        var proof = await ProveAsync(challenge, password, ct).ConfigureAwait(false);
        var payload = new JsonObject
        {
            ["email"] = email,
            ["session"] = JsonRead.Str(challenge, "session"),
            ["A"] = proof.A,
            ["M1"] = proof.M1,
        };
        // A blank ownerId is omitted rather than sent empty.
        if (!string.IsNullOrWhiteSpace(ownerId)) payload["ownerId"] = ownerId;
        var body = await PostAsync("/auth/srp/verify", payload, null, ct).ConfigureAwait(false);
        // Mutual auth: a missing/odd M2 is a protocol violation → srp_server_proof, even
        // when the HTTP status was a success.
        if (!proof.ServerProofMatches(JsonRead.Str(body, "srpM2")))
            throw new YcAuthException("srp_server_proof", "server proof (srpM2) mismatch", 200);
        return YcParse.Tokens(body, Brand);
    }

    /// <summary>Pre-SRP compat: <c>{email,password}</c> raw over HTTPS, for a deployment
    /// that has not cut SRP over.</summary>
    private async Task<AuthTokens> LegacyLoginAsync(
        string email, string password, string? ownerId, CancellationToken ct)
    {
        var payload = new JsonObject { ["email"] = email, ["password"] = password };
        if (!string.IsNullOrWhiteSpace(ownerId)) payload["ownerId"] = ownerId;
        return YcParse.Tokens(
            await PostAsync("/auth/login", payload, null, ct).ConfigureAwait(false), Brand);
    }

    /// <summary>Staff self-service register: an SRP verifier record on SRP-era deployments,
    /// the raw password over TLS on pre-SRP ones.</summary>
    /// <remarks>The response parses exactly like login.</remarks>
    public async Task<AuthTokens> RegisterAsync(string email, string password, CancellationToken ct = default)
        => YcParse.Tokens(
            await PostAsync("/auth/register",
                    await PasswordFieldsAsync(email, password, "password", "passwordVerifier", ct).ConfigureAwait(false),
                    null, ct)
                .ConfigureAwait(false),
            Brand);

    /// <summary>Owner self-serve register (consumer flow). <c>emailVerified</c> is
    /// <c>false</c> while a code mail is out. <c>lang</c> ('en'/'gr'/'jp') personalises the
    /// code mail.</summary>
    public async Task<YcRegistration> RegisterOwnerAsync(
        string email, string password, string lang, CancellationToken ct = default)
    {
        var payload = await PasswordFieldsAsync(email, password, "password", "passwordVerifier", ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(lang)) payload["lang"] = lang;
        var body = await PostAsync("/auth/register", payload, null, ct).ConfigureAwait(false);
        return new YcRegistration(YcParse.Tokens(body, Brand),
            JsonRead.Bool(body, "emailVerified") ?? false);
    }

    public async Task<AuthTokens> RefreshAsync(
        string refreshToken, string? ownerId = null, CancellationToken ct = default)
    {
        var payload = new JsonObject { ["refreshToken"] = refreshToken };
        if (!string.IsNullOrWhiteSpace(ownerId)) payload["ownerId"] = ownerId;
        return YcParse.Tokens(
            await PostAsync("/auth/refresh", payload, null, ct).ConfigureAwait(false), Brand);
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default) =>
        await PostAsync("/auth/logout", new JsonObject { ["refreshToken"] = refreshToken }, null, ct)
            .ConfigureAwait(false);

    /// <summary>PUBLIC code login: code (upper-cased) + optional PIN, stamped with the
    /// client-identity header. Non-2xx throws <see cref="YcAuthException"/>; 429 carries
    /// its Retry-After backoff.</summary>
    public async Task<YcLoginCodeResult> LoginWithCodeAsync(
        string code, string? pin = null, CancellationToken ct = default)
    {
        // Upper-cased with the invariant culture so the same code is sent regardless of the user's
        // locale.
        var payload = new JsonObject { ["code"] = code.ToUpperInvariant() };
        if (!string.IsNullOrWhiteSpace(pin)) payload["pin"] = pin;
        return YcParse.LoginCode(
            await PostAsync("/auth/login-code", payload, null, ct, ClientIdentity.Headers())
                .ConfigureAwait(false), Brand);
    }

    public async Task<YcMe> MeAsync(string accessToken, CancellationToken ct = default) =>
        YcParse.Me(Ensure(await _http.GetAsync(_base + "/auth/me", accessToken, ct).ConfigureAwait(false)));

    /// <summary>Owner password recovery. Generic success behind the scenes. <c>lang</c>
    /// ('en'/'gr'/'jp') personalises the recovery mail; omitted → the service's English.</summary>
    public async Task PasswordForgotAsync(string email, string? lang = null, CancellationToken ct = default)
    {
        var payload = new JsonObject { ["email"] = email };
        if (!string.IsNullOrWhiteSpace(lang)) payload["lang"] = lang;
        await PostAsync("/auth/password/forgot", payload, null, ct).ConfigureAwait(false);
    }

    /// <summary>Owner password reset with the emailed code: an SRP verifier record on
    /// SRP-era deployments, the raw new password on pre-SRP ones. NEVER mints tokens; log
    /// in afterward.</summary>
    public async Task PasswordResetAsync(string email, string code, string newPassword, CancellationToken ct = default)
    {
        var payload = await PasswordFieldsAsync(
            email, newPassword, "newPassword", "newPasswordVerifier", ct).ConfigureAwait(false);
        payload["code"] = code;
        await PostAsync("/auth/password/reset", payload, null, ct).ConfigureAwait(false);
    }

    /// <summary>Redeems an emailed confirmation code and activates the owner account.
    /// <c>true</c> = already verified (no-op); otherwise activation happened.</summary>
    public async Task<bool> ConfirmEmailAsync(string email, string code, CancellationToken ct = default) =>
        JsonRead.Bool(
            await PostAsync("/auth/confirm-email",
                new JsonObject { ["email"] = email, ["code"] = code }, null, ct).ConfigureAwait(false),
            "alreadyVerified") ?? false;

    /// <summary>Resends the activation mail; <c>true</c> when the service reports it sent.
    /// <c>lang</c> ('en'/'gr'/'jp') personalises it.</summary>
    public async Task<bool> ResendConfirmEmailAsync(
        string accessToken, string? lang, CancellationToken ct = default)
    {
        var payload = new JsonObject();
        if (!string.IsNullOrWhiteSpace(lang)) payload["lang"] = lang;
        return JsonRead.Bool(
                await PostAsync("/auth/confirm-email/resend", payload, accessToken, ct).ConfigureAwait(false),
                "sent") ??
            false;
    }

    /// <summary>SRP init when supported: <c>null</c> on 404 (pre-SRP deployment),
    /// otherwise the schema-checked challenge JSON.</summary>
    private async Task<JsonObject?> SrpInitAsync(string email, CancellationToken ct)
    {
        var reply = await _http
            .PostJsonAsync(_base + "/auth/srp/init", new JsonObject { ["email"] = email }, null, ct)
            .ConfigureAwait(false);
        // 404 is the sole signal of a pre-SRP deployment. Ensure turns other non-success statuses
        // into YcAuthException.
        if (reply.Status == 404) return null;
        var body = Ensure(reply);
        var protocol = JsonRead.Str(body, "protocol");
        // A missing protocol field is accepted. Only a present, different value is rejected.
        if (protocol is { } p && p != "garvora-srp6a/v1")
            throw new YcAuthException("invalid_response", "srp: unknown protocol " + p, reply.Status);
        if (JsonRead.NonBlank(body, "session") is null || JsonRead.NonBlank(body, "B") is null)
            throw new YcAuthException("invalid_response", "srp: init without session/B", reply.Status);
        return body;
    }

    /// <summary>Parse the challenge and grind the client proof off the UI thread.</summary>
    private static Task<YcSrp.ClientProof> ProveAsync(
        JsonObject challenge, string password, CancellationToken ct)
    {
        var salt = YcSrp.DecodeSalt(JsonRead.Str(challenge, "salt"));
        var kdf = YcSrp.Kdf.Parse(JsonRead.Obj(challenge, "kdf"));
        // Thrown with status 0, since there is no HTTP failure to report.
        var identity = JsonRead.Str(challenge, "identity")
            ?? throw new YcAuthException("invalid_response", "srp: init without identity");
        var serverPublic = JsonRead.Str(challenge, "B");
        // The token only prevents the proof from starting. Once running, the computation is not
        // interrupted.
        return Task.Run(() => YcSrp.Prove(password, identity, salt, kdf, serverPublic), ct);
    }

    /// <summary>Full-password account calls use the verifier field on SRP-era deployments and
    /// the old plaintext field on pre-SRP deployments.</summary>
    private async Task<JsonObject> PasswordFieldsAsync(
        string email, string password, string legacyField, string verifierField, CancellationToken ct)
    {
        // Counted in UTF-8 bytes, not characters. For example, "ääää" is 4 characters but 8 bytes
        // and passes.
        var bytes = Encoding.UTF8.GetByteCount(password);
        if (bytes < MinPasswordBytes)
            throw new YcAuthException("invalid_password",
                $"password must be at least {MinPasswordBytes} characters", 400);

        var payload = new JsonObject { ["email"] = email };
        // Costs one extra init round trip per register or reset. A non-404 failure here throws
        // before the real request is sent.
        if (await SrpInitAsync(email, ct).ConfigureAwait(false) is null)
        {
            payload[legacyField] = password;
            return payload;
        }

        // Verifier generation runs on the thread pool to keep the caller's thread free.
        payload[verifierField] = await Task.Run(
            () => YcSrp.NewVerifierRecord(password), ct).ConfigureAwait(false);
        return payload;
    }

    private async Task<JsonObject> PostAsync(
        string path, JsonObject payload, string? bearer, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null) =>
        Ensure(await _http.PostJsonAsync(_base + path, payload, bearer, ct, headers).ConfigureAwait(false));

    private static JsonObject Ensure(AuthReply r)
    {
        if (!r.IsSuccess)
        {
            // Retry-After: HTTP-date FORM is rejected, not guessed.
            int? backoff = int.TryParse(r.Header("Retry-After")?.Trim(), out var s) ? s : null;
            throw YcAuthException.Parse(r.Status, r.Text, backoff);
        }

        // An empty success body becomes an empty object, so calls like logout succeed. A non-empty
        // body that did not parse as JSON throws.
        return r.Json ?? (r.Body.Length == 0
            ? new JsonObject()
            : throw new YcAuthException("invalid_response", "malformed JSON response body", r.Status));
    }
}
