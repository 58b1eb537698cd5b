/*
 * Runs every sign-in route against one or more brands. Each multi-brand method asks the
 * ContourResolver for a decision and walks its candidates in order. AWS-circuit brands go to a
 * Cognito client pointed at that brand's pool region; all other brands go to the YC API the
 * factory builds for the brand. Accepted tokens all pass through Adopt, which tags them with the
 * brand, hands them to SessionManager and, unless the brand was chosen explicitly, saves that
 * circuit and domain as the sticky contour. Emails are trimmed and lowercased before they reach
 * either service. Most failures come back as outcome records; password reset throws instead.
 */
using Garvora.Auth.Aws;
using Garvora.Auth.Contour;
using Garvora.Auth.Login;
using Garvora.Auth.Net;
using Garvora.Auth.Session;
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Config;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>
/// The sign-in gateway: password, MFA, login code, registration, password reset and social
/// sign-in, routed by contour. <see cref="ContourResolver"/> orders the candidate brands; the
/// first brand whose circuit accepts the credentials becomes the session (tagged with its circuit
/// and domain and adopted by <see cref="SessionManager"/>), and an automatic choice is remembered
/// as the sticky contour.
/// </summary>
public sealed class AuthGateway
{
    private readonly ContourResolver _resolver;
    private readonly IStickyStore _sticky;
    private readonly Func<BrandInfo, IYcAuthApi> _yc;
    private readonly Func<BrandInfo, ICodeLoginApi> _qr;
    private readonly CognitoIdpClient _cognito;
    private readonly ICoreLog _log;

    /// <summary>
    /// AwsRegistration is bound here, once, to the default brand and the direct Cognito client, so
    /// AWS sign-up never follows the resolved contour.
    /// </summary>
    public AuthGateway(SessionManager sessions, ContourResolver resolver, IStickyStore sticky,
        Func<BrandInfo, IYcAuthApi> yc, Func<BrandInfo, ICodeLoginApi> qr, CognitoIdpClient cognitoDirect,
        ICoreLog? log = null)
    {
        Sessions = sessions;
        _resolver = resolver;
        _sticky = sticky;
        _yc = yc;
        _qr = qr;
        _cognito = cognitoDirect;
        // The null logger lets every _log.Info call below run without a null check.
        _log = log ?? NullCoreLog.Instance;
        AwsRegistration = new CognitoRegistration(cognitoDirect, Brands.Default);
    }

    public SessionManager Sessions { get; }

    /// <summary>Sign-up and its confirmation on the default brand's user pool.</summary>
    public CognitoRegistration AwsRegistration { get; }

    public async Task<SignInOutcome> SignInAsync(string email, string password, CancellationToken ct = default)
    {
        var decision = await _resolver.ResolveAsync(ct).ConfigureAwait(false);
        // Normalising the username lets the same address match on every candidate pool or circuit.
        var username = email.Trim().ToLowerInvariant();
        // Holds the first refusal only (assigned with ??=), so a later candidate's refusal never
        // replaces it in the final result.
        SignInOutcome? first = null;
        foreach (var brand in decision.Candidates)
        {
            try
            {
                // For AWS, For(brand) re-targets the client at the region of the brand's pool
                // before USER_PASSWORD_AUTH runs.
                var tokens = brand.Circuit == BrandCircuit.Aws
                    ? await _cognito.For(brand).InitiateUserPasswordAsync(brand.UserPoolClientId, username, password, ct).ConfigureAwait(false)
                    : await _yc(brand).LoginAsync(username, password, null, ct).ConfigureAwait(false);
                // A null token set counts as a refusal: it is recorded like one and the walk moves
                // on to the next candidate.
                if (tokens is null) { first ??= new SignInOutcome.Failure(brand, new YcAuthException("invalid_credentials", "No tokens")); continue; }
                // The first accepting brand ends the walk; later candidates are never tried.
                return Adopt(brand, tokens, decision.Explicit);
            }
            catch (CognitoChallengeException ch) when (ch.ChallengeName == CognitoChallengeException.SoftwareTokenMfa)
            {
                // An MFA challenge also ends the walk, because this pool has the account. The
                // challenge carries the Cognito session, the normalised username, the brand, the
                // explicit flag and a millisecond stamp from the session clock. ConfirmMfaAsync
                // needs all of these to finish the sign-in.
                return new SignInOutcome.MfaRequired(brand, new MfaChallenge(ch.Session, username, brand,
                    decision.Explicit, Sessions.Clock.Now.ToUnixTimeMilliseconds()));
            }
            catch (Exception e) when (e is CognitoApiException or YcAuthException)
            {
                // The account may live on another candidate's pool or circuit: the first refusal is
                // reported only when none accepts.
                _log.Info("auth", $"{brand.Domain}: вход паролем не принят ({Describe(e)})");
                first ??= new SignInOutcome.Failure(brand, e);
            }
            catch (Exception e) when (AuthHttp.IsNetwork(e))
            {
                // A network failure ends the walk at once and is reported against this brand, even
                // if an earlier refusal is held in first.
                return new SignInOutcome.Failure(brand, e);
            }
        }
        // Reached with first null only when there were no candidates; the result is then a
        // UserNotFoundException on the default brand.
        return first ?? new SignInOutcome.Failure(Brands.Default, new CognitoApiException("UserNotFoundException", "No brand to sign in to"));
    }

    public async Task<SignInOutcome> ConfirmMfaAsync(MfaChallenge challenge, string code, CancellationToken ct = default)
    {
        var brand = challenge.Brand;
        try
        {
            // Only ASCII digits of the code are sent, so "123 456" goes out as "123456".
            var tokens = await _cognito.For(brand).RespondToSoftwareTokenMfaAsync(brand.UserPoolClientId,
                challenge.Username, challenge.Session, new string(code.Where(char.IsAsciiDigit).ToArray()), ct).ConfigureAwait(false);
            // Passing the challenge's explicit flag keeps the sticky-contour rule the same as in
            // the sign-in that raised the challenge.
            return Adopt(brand, tokens, challenge.ExplicitBrand);
        }
        catch (Exception e) when (e is CognitoApiException || AuthHttp.IsNetwork(e))
        {
            return new SignInOutcome.Failure(brand, e);
        }
    }

    /// <summary>Log in with a scanned or typed login code; the code's own host picks the brand.</summary>
    public Task<QrLoginResult> LoginWithScanAsync(string raw, string? pin, CancellationToken ct = default)
    {
        var login = CodeExtract.Extract(raw);
        // The brand comes from the code's host first, then the hand-chosen brand, then the
        // default. Neither the sticky contour nor the resolver's candidates play a part here.
        var brand = Brands.ByHost(login.Host) ?? _resolver.ExplicitBrand ?? Brands.Default;
        return _qr(brand).LoginWithCodeAsync(login.Code, pin, ct);
    }

    /// <summary>Registers on the resolved circuit: YC registers and signs in at once; AWS answers
    /// <see cref="RegisterOutcome.Aws"/>, the caller then runs <see cref="AwsRegistration"/>.</summary>
    public async Task<RegisterOutcome> RegisterAsync(string email, string password, CancellationToken ct = default)
    {
        var decision = await _resolver.ResolveAsync(ct).ConfigureAwait(false);
        // Only the first candidate is used; an empty list falls back to the default brand.
        var brand = decision.Candidates.FirstOrDefault() ?? Brands.Default;
        // An AWS brand makes no call here; the caller finishes through AwsRegistration.
        if (brand.Circuit == BrandCircuit.Aws) return new RegisterOutcome.Aws();
        try
        {
            var tokens = await _yc(brand).RegisterAsync(email.Trim().ToLowerInvariant(), password, ct).ConfigureAwait(false);
            if (tokens is null) return new RegisterOutcome.Failure(brand, new YcAuthException("http_0", "No tokens"));
            // Adopt only ever builds a Success, so this cast holds.
            var ok = (SignInOutcome.Success)Adopt(brand, tokens, decision.Explicit);
            return new RegisterOutcome.Success(ok.Tokens, brand);
        }
        catch (Exception e) when (e is YcAuthException || AuthHttp.IsNetwork(e))
        {
            return new RegisterOutcome.Failure(brand, e);
        }
    }

    /// <summary>Sends the reset code from every candidate brand that knows the account.</summary>
    public async Task<IReadOnlyList<BrandInfo>> ForgotPasswordAsync(string email, string lang, CancellationToken ct = default)
    {
        var decision = await _resolver.ResolveAsync(ct).ConfigureAwait(false);
        var username = email.Trim().ToLowerInvariant();
        var sent = new List<BrandInfo>();
        Exception? last = null;
        // Unlike sign-in, the walk does not stop at a success: every candidate that accepts the
        // request gets a code sent.
        foreach (var brand in decision.Candidates)
        {
            try
            {
                if (brand.Circuit == BrandCircuit.Aws)
                    await _cognito.For(brand).ForgotPasswordAsync(brand.UserPoolClientId, username, ct).ConfigureAwait(false);
                else
                    await _yc(brand).PasswordForgotAsync(username, lang, ct).ConfigureAwait(false);
                sent.Add(brand);
            }
            catch (Exception e) when (e is CognitoApiException or YcAuthException) { last = e; }
        }
        // Throws the last error only when no brand sent a code. With no candidates at all, the
        // result is an empty list and nothing is thrown.
        if (sent.Count == 0 && last is not null) throw last;
        return sent;
    }

    public async Task<BrandInfo> ConfirmForgotPasswordAsync(string email, string code, string newPassword,
        CancellationToken ct = default)
    {
        var decision = await _resolver.ResolveAsync(ct).ConfigureAwait(false);
        var username = email.Trim().ToLowerInvariant();
        Exception? first = null;
        foreach (var brand in decision.Candidates)
        {
            try
            {
                if (brand.Circuit == BrandCircuit.Aws)
                    await _cognito.For(brand).ConfirmForgotPasswordAsync(brand.UserPoolClientId, username, code, newPassword, ct).ConfigureAwait(false);
                else
                    await _yc(brand).PasswordResetAsync(username, code, newPassword, ct).ConfigureAwait(false);
                // The first brand that accepts the code and the new password is returned; later
                // candidates are not tried.
                return brand;
            }
            catch (Exception e) when (e is CognitoApiException or YcAuthException) { first ??= e; }
        }
        // The first refusal is rethrown, or UserNotFoundException when there were no candidates.
        throw first ?? new CognitoApiException("UserNotFoundException", "No brand to reset");
    }

    /// <summary>The brand the user chose by hand (<c>remote</c> false), or else the session's or
    /// the resolved contour's first brand (<c>remote</c> true: decided for the user).</summary>
    public async Task<(BrandInfo? brand, bool remote)> PreferredBrandAsync(CancellationToken ct = default)
    {
        if (_resolver.ExplicitBrand is { } chosen) return (chosen, false);
        // A stored session decides before the resolver is asked, so its brand wins over the
        // resolved contour.
        if (Sessions.Tokens.Load() is { } tokens) return (tokens.ResolvedBrand(), true);
        var decision = await _resolver.ResolveAsync(ct).ConfigureAwait(false);
        // Null when the resolver yields no candidates.
        return (decision.Candidates.FirstOrDefault(), true);
    }

    /// <summary>AWS social: the provider's id token answers the pool's custom challenge.</summary>
    public async Task<SignInOutcome> SignInWithProviderTokenAsync(BrandInfo brand, string email, string idToken,
        bool explicitBrand, CancellationToken ct = default)
    {
        try
        {
            // Both Cognito calls use the same regional client, so the custom-challenge session is
            // answered at the endpoint that issued it.
            var idp = _cognito.For(brand);
            var challenge = await idp.StartCustomChallengeAsync(brand.UserPoolClientId, email.Trim().ToLowerInvariant(), ct).ConfigureAwait(false);
            var tokens = await idp.AnswerCustomChallengeAsync(brand.UserPoolClientId, challenge, idToken, ct).ConfigureAwait(false);
            return Adopt(brand, tokens, explicitBrand);
        }
        catch (Exception e) when (e is CognitoApiException || AuthHttp.IsNetwork(e))
        {
            return new SignInOutcome.Failure(brand, e);
        }
    }

    /// <summary>Takes up tokens a provider flow already issued (YC social).</summary>
    public Task<SignInOutcome.Success> AdoptSocialAsync(BrandInfo brand, AuthTokens tokens, bool explicitBrand,
        CancellationToken ct = default) =>
        Task.FromResult((SignInOutcome.Success)Adopt(brand, tokens, explicitBrand));

    /// <summary>Revokes the session's refresh token (best effort) and clears the session.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        var tokens = Sessions.Tokens.Load();
        // With no stored tokens or an empty refresh token, nothing is revoked and only the local
        // session is cleared.
        if (tokens?.RefreshToken is { Length: > 0 } refresh)
        {
            try
            {
                // AWS revocation targets the region of the token's own pool id and uses its client
                // id, not a brand's settings.
                if (tokens.ResolvedCircuit() == BrandCircuit.Aws)
                    await _cognito.For(tokens.UserPoolId).RevokeTokenAsync(tokens.ClientId, refresh, ct).ConfigureAwait(false);
                else
                    await _yc(tokens.ResolvedBrand()).LogoutAsync(refresh, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log.Info("auth", $"отзыв refresh не прошёл ({Describe(e)}) — токены забыты на устройстве");
            }
        }
        await Sessions.ClearQrSessionAsync(ct).ConfigureAwait(false);
    }

    /// <summary>A short log form of an auth error: its service code, never its message.</summary>
    public static string Describe(Exception e) => e switch
    {
        CognitoApiException c => c.ErrorType,
        YcAuthException y => y.Code,
        _ => e.GetType().Name,
    };

    private SignInOutcome Adopt(BrandInfo brand, AuthTokens tokens, bool explicitBrand)
    {
        // Tagging before adoption stores the brand's circuit and domain with the tokens, which
        // ResolvedBrand and ResolvedCircuit read back later.
        var tagged = tokens.Tagged(brand);
        Sessions.AdoptTokens(tagged);
        // Only an automatic choice becomes sticky; a brand picked by hand is not saved here.
        if (!explicitBrand) _sticky.Save(brand.Circuit, brand.Domain);
        return new SignInOutcome.Success(tagged, brand);
    }
}

/// <summary>Cognito sign-up and its emailed-code confirmation on one brand's app client.</summary>
public sealed class CognitoRegistration(CognitoIdpClient idp, BrandInfo brand)
{
    public Task<SignUpResult> SignUpAsync(string email, string password, IReadOnlyDictionary<string, string> attributes,
        IReadOnlyDictionary<string, string>? clientMetadata, CancellationToken ct = default) =>
        idp.For(brand).SignUpAsync(brand.UserPoolClientId, email.Trim().ToLowerInvariant(), password, attributes, ct);

    public Task ConfirmAsync(string email, string code, CancellationToken ct = default) =>
        idp.For(brand).ConfirmSignUpAsync(brand.UserPoolClientId, email.Trim().ToLowerInvariant(), code, ct);
}
