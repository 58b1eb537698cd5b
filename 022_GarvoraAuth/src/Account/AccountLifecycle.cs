using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;

namespace Garvora.Auth.Account;

/// <summary>
/// Host-owned owner-product account lifecycle: the one composition root
/// that turns <see cref="AuthServices"/> into the two wizards a host
/// (Garvora.Business/POS/App) consumes:
/// <list type="bullet">
/// <item><description>owner signup — product single-sourced via
/// <see cref="CreateOwnerSignup"/>, never hardcoded here.</description></item>
/// <item><description>account deletion — entry+confirm+reauth+wait shell via
/// <see cref="CreateDeletion"/>.</description></item>
/// </list>
/// The existing bootstrap/deletion clients and secret stores are reused; the
/// glue strategies below redeem NO token and embed NO secret. <see cref="Bootstrap"/>
/// / <see cref="Deletion"/> are injectable for seam tests.
/// </summary>
public sealed class AccountLifecycle
{
    private readonly AuthServices _auth;
    private readonly Func<Task> _signOut;
    public AccountLifecycle(AuthServices auth, ISecretStore secrets, Func<Task> signOut,
        IAccountBootstrapApi? bootstrap = null, IAccountDeletionApi? deletion = null)
    {
        _auth = auth;
        _signOut = signOut;
        // Without an injected client, both defaults share the auth HTTP client.
        Bootstrap = bootstrap ?? new AccountBootstrapClient(auth.Http);
        Deletion = deletion ?? new AccountDeletionClient(auth.Http);
        // Drafts and deletion records are kept in the same secret store.
        Drafts = new SecretOwnerSignupDraftStore(secrets);
        Records = new SecretDeletionRecordStore(secrets);
    }

    public IAccountBootstrapApi Bootstrap { get; }
    public IAccountDeletionApi Deletion { get; }
    public IOwnerSignupDraftStore Drafts { get; }
    public IDeletionRecordStore Records { get; }

    /// <summary>The new-owner signup flow for <paramref name="product"/> (never a literal a host re-states).
    /// <paramref name="internalBuild"/> default = <see cref="OwnerSignupFlow.InternalBuildFromEnvironment"/>.</summary>
    public OwnerSignupFlow CreateOwnerSignup(string product, string channel, bool? internalBuild = null) => new(product, channel, Bootstrap, Drafts,
        async ct => (await _auth.Gateway.PreferredBrandAsync(ct)).Item1,
        OwnerSessionAsync,
        internalBuild ?? OwnerSignupFlow.InternalBuildFromEnvironment());

    public AccountDeletionFlow CreateDeletion(string app) => new(app, DeletionSessionAsync,
        ReauthFor, Deletion, Records, WipeAsync, _signOut);

    /// <summary>Portability admin route `/${lang}/settings/export` — the target of `ExportOutcome.BrowserExportOnly`.</summary>
    public string ExportUrl(string language) =>
        _auth.Sessions.Brand.AdminWebBase.TrimEnd('/') + "/" + (string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant()[..Math.Min(2, language.Trim().Length)]) + "/settings/export";

    /// <summary>OWNER session iff a USER-JWT session AND NOT worker/POS QR.
    /// Session-claim-faithful: NO HTTP.</summary>
    public async Task<OwnerSession?> OwnerSessionAsync(CancellationToken ct = default)
    {
        if (!await _auth.Sessions.IsSignedInAsync(ct)) return null;
        if (await _auth.Sessions.CurrentQrSessionAsync(ct) is not null) return null; // POS/worker 用户的令牌 ≠ 当前应用的登录
        var token = await SafeAsync(() => _auth.Sessions.CurrentIdTokenAsync(ct)); // 必须是激活的用户令牌；不是 sessions.LastKnownIdToken（那是过期后的最后快照，会掩盖 token 读取自身的错误，并把已结束的会话误当成可开通会话）
        if (string.IsNullOrEmpty(token)) return null;
        var sub = Jwt.Claim(token, "sub"); // 仅当次装配，绝不落入快照
        return new OwnerSession(await _auth.Sessions.BrandAsync(ct), token, sub);
    }

    /// <summary>The session's user + the session's OWN brand/circuit + the
    /// email of the current session.</summary>
    public async Task<DeletionSession?> DeletionSessionAsync(CancellationToken ct = default)
    {
        if (!await _auth.Sessions.IsSignedInAsync(ct)) return null;
        // A throwing sub read yields a null session rather than an exception.
        var sub = await SafeAsync(async () => await _auth.Sessions.CurrentUserSubAsync(ct));
        if (string.IsNullOrEmpty(sub)) return null;
        var brand = await _auth.Sessions.BrandAsync(ct);
        var qr = await _auth.Sessions.CurrentQrSessionAsync(ct);
        // Unlike the owner check, deletion accepts the last-known token, so claims of an expired
        // session still feed the account kind and email.
        var token = await SafeAsync(() => _auth.Sessions.CurrentIdTokenAsync(ct)) ?? _auth.Sessions.LastKnownIdToken;
        // If the session's email read throws or yields null, the token's email claim is used,
        // which may itself be null.
        var email = await SafeAsync(() => _auth.Sessions.CurrentEmailAsync(ct)) ?? Jwt.Claim(token, "email");
        var kind = AccountKinds.Detect(sub, Jwt.Claim(token, "custom:ownerId"), email,
            Jwt.Claim(token, "login_method"), qr is not null);
        // Any circuit other than Yc is reported as "aws".
        return new DeletionSession(brand.Circuit == BrandCircuit.Yc ? "yc" : "aws", brand.Domain,
            brand.ApiBase, sub, email, kind, token);
    }

    /// <summary>Reauth STRATEGY per brand circuit belongs to THIS host:
    /// AWS = Cognito password reauth; YC = the brand's own circuit login.
    /// No HTTP IN the strategy body — it only receives a session produced upstream.</summary>
    private IDeletionReauth ReauthFor(DeletionSession s)
    {
        var brand = Brands.ByDomain(s.Brand);
        // The YC reauth needs a known brand; an unknown domain falls back to Cognito against the
        // default brand even on the YC circuit.
        return s.Circuit == "yc" && brand is not null
            ? new YcPasswordReauth(new Yc.YcAuthClient(brand, _auth.Http))
            : new CognitoPasswordReauth(new Aws.CognitoIdpClient(_auth.Http), brand ?? Brands.Default);
    }

    /// <summary>Sign out IFF the record's user is the current user.</summary>
    private async Task WipeAsync(DeletionRecord r)
    {
        // The last-known token is read first, so a session whose token has expired still
        // identifies its user; the QR session's sub is the fallback.
        var current = Jwt.Claim(_auth.Sessions.LastKnownIdToken, "sub")
                      ?? (await _auth.Sessions.CurrentQrSessionAsync())?.Sub;
        // Sign-out is skipped only when the current user is known and differs from the record's
        // user; if no sub can be read from either source, the wipe still signs out.
        if (current is not null && current != r.Sub) return;
        // Cancellation is not caught here, so a cancelled sign-out propagates and the local
        // session is not cleared.
        try { await _signOut(); }
        catch (Exception e) when (e is not OperationCanceledException) { _auth.Sessions.ClearSession(); } // 远程撤销「尽力而为」：上层 SignOut 同理必须本地兜底，否则 UI 停留在已注销主页而会话仍激活
    }

    /// <summary>Per-read tolerance: a throwing token/claim read yields NO value.</summary>
    private static async Task<string?> SafeAsync(Func<Task<string?>> f)
    {
        // Cancellation is rethrown so callers still observe it; every other failure becomes a
        // missing value.
        try { return await f(); } catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }
}

/// <summary>Every signup IS one of the brand's first-party products.</summary>
public static class OwnerProducts
{
    public const string Business = "business"; public const string Pos = "pos"; public const string Phone = "phone";
    /// <summary>
    /// The match is exact and case-sensitive; null is never an owner product.
    /// </summary>
    public static bool IsOwnerProduct(string? app) => app is Business or Pos or Phone;
}

public sealed record SignupCountry(string Code, string Cloud, string Brand, string Currency);
public sealed record BusinessTypeChoice(string Id, string Group, string LabelKey);
public sealed record FreePlanInfo(string Id, IReadOnlyDictionary<string, long> Limits, IReadOnlyList<string> ShownLimits);
public sealed record TestSignupInfo(bool Allowed, string? EmailPattern);

public sealed record LegalLinks(string TermsUrl, string PrivacyUrl, string AccountDeletionUrl);
