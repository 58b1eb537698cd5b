using Garvora.Auth.Aws;
using Garvora.Core.Config;

namespace Garvora.Auth.Social;

/// <summary>
/// Brokered and direct social sign-in.
///
/// Two shapes, one per cloud:
///
///  - AWS: Google/Apple run on the brand's admin web in the system browser. The app mints a key
///    pair and a state, saves them as the pending sign-in, and opens the browser.
///
///  - YC: the brand's API starts the provider's authorize flow (PKCE, nonce, redirect_uri
///    "{scheme}://oauth/{provider}/callback"); the pending sign-in keeps what the finish step needs,
///    and the result is adopted into a session by the gateway.
///
/// Cancel only clears the pending record.
/// </summary>
public sealed class SocialSignIn
{
    private readonly AuthGateway _gateway;
    private readonly PendingSocialStore _pending;
    private readonly Func<string, bool> _openBrowser;
    private readonly SocialAppConfig _app;
    private readonly Func<BrandInfo, IAwsSocialApi> _aws;
    private readonly Func<BrandInfo, IYcSocialApi> _yc;
    private readonly Func<DateTimeOffset> _now;

    public SocialSignIn(
        AuthGateway gateway,
        PendingSocialStore pending,
        Func<string, bool> openBrowser,
        SocialAppConfig app,
        Func<BrandInfo, IAwsSocialApi> aws,
        Func<BrandInfo, IYcSocialApi> yc,
        Func<DateTimeOffset>? now = null)
    {
        _gateway = gateway;
        _pending = pending;
        _openBrowser = openBrowser;
        _app = app;
        _aws = aws;
        _yc = yc;
        // Defaults to the session clock so a pending record's age and the sessions agree on "now";
        // tests may pass their own.
        _now = now ?? (() => gateway.Sessions.Clock.Now);
    }

    private long NowMs => _now().ToUnixTimeMilliseconds();

    /// <summary>
    /// The provider of the sign-in the storage still holds, or null - gone once finished, cancelled,
    /// or stale. A platform that wakes on the deep link asks this rather than remembering what it
    /// started: the process may have been killed between the two.
    /// </summary>
    public SocialProvider? PendingProvider
        => _pending.Load() is { } p && NowMs - p.StartedAtMs <= PendingSocial.TtlMs ? SocialProviders.Of(p.Provider) : null;

    /// <summary>Erases what <see cref="StartAsync"/> saved for the finish step.</summary>
    public void CancelPending() => _pending.Clear();

    /// <summary>
    /// The finish step must send the same redirect URI, which is why YcBrowserAsync stores it on
    /// the pending record.
    /// </summary>
    public string YcRedirectUri(SocialProvider p) => $"{_app.Scheme}://oauth/{SocialProviders.Wire(p)}/callback";

    /// <summary>
    /// allowCreate = true is the sign-up gesture; false is sign-in, where a missing account is
    /// reported as such. explicitBrand is passed on to the gateway when the session is made.
    /// </summary>
    public async Task<SocialStep> StartAsync(BrandInfo brand, SocialMethod method, bool allowCreate, bool explicitBrand, CancellationToken ct = default)
    {
        var provider = method.Provider;
        try
        {
            // Any other pairing, such as Yandex on AWS or Google on YC, falls through to
            // Unavailable rather than failing.
            return brand.Circuit switch
            {
                BrandCircuit.Aws when provider is SocialProvider.Google or SocialProvider.Apple
                    => AwsBrowser(brand, provider, allowCreate, explicitBrand),
                BrandCircuit.Yc when method.Mode is SocialMode.Web && provider != SocialProvider.Google
                    => await YcBrowserAsync(brand, provider, allowCreate, explicitBrand, ct).ConfigureAwait(false),
                _ => new SocialStep.Unavailable(provider),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is reported as "network", including a throw from
            // the secret store or the browser opener.
            return new SocialStep.Failed(provider, "network");
        }
    }

    /// <summary>Links the provider to the signed-in account with the ticket from a link-required
    /// step. Without a current session the user has to sign in again.</summary>
    public async Task<LinkResult> LinkAsync(BrandInfo brand, string ticket, CancellationToken ct = default)
    {
        // Checked before calling the API, so no link is attempted without a signed-in account.
        var current = await _gateway.Sessions.CurrentAccessTokenAsync(ct).ConfigureAwait(false);
        if (current is null)
            return new LinkResult.ReauthRequired();
        try
        {
            return await _yc.Invoke(brand).LinkAsync(current, ticket, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates; everything else is folded into the "network" code.
            return new LinkResult.Failed("network");
        }
    }

    /// <summary>Finishes the pending sign-in from the callback URL the browser ended on: AWS opens
    /// the sealed hand-off (<c>r</c>) with the saved key pair, YC posts the provider's fields with the
    /// saved PKCE verifier, nonce and redirect URI. A callback with no live pending sign-in or another
    /// state is <see cref="SocialStep.Stale"/>.</summary>
    public async Task<SocialStep> CompleteAsync(string url, CancellationToken ct = default)
    {
        var pending = _pending.Load();
        if (!IsCallback(url) || pending is null || NowMs - pending.StartedAtMs > PendingSocial.TtlMs
            || SocialProviders.Of(pending.Provider) is not { } provider || Brands.ByDomain(pending.Brand) is not { } brand)
            return new SocialStep.Stale();
        var fields = Query(new Uri(url).Query);
        if (fields.GetValueOrDefault("state") != pending.State)
            return new SocialStep.Stale();
        _pending.Clear();
        if (fields.ContainsKey("error"))
            return new SocialStep.Cancelled(provider);
        if (pending.Cloud == "aws")
        {
            BrowserHandoff.Token token;
            try
            {
                token = BrowserHandoff.Open(new BrowserHandoff.KeyPair(pending.PrivateKey ?? "", pending.PublicKey ?? ""),
                    pending.State, fields.GetValueOrDefault("r") ?? "", _now());
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException)
            {
                return new SocialStep.Failed(provider, "handoff");
            }
            return await FinishAwsAsync(brand, provider, token.IdToken, token.Email, token.Name ?? "",
                pending.AllowCreate, pending.ExplicitBrand, ct).ConfigureAwait(false);
        }
        if (pending.CodeVerifier is { } verifier) fields["codeVerifier"] = verifier;
        if (pending.Nonce is { } nonce) fields["nonce"] = nonce;
        if (pending.RedirectUri is { } redirect) fields["redirectUri"] = redirect;
        return await FinishYcAsync(brand, provider, fields, pending.ExplicitBrand, ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ gesture detection

    /// <summary>Whether a deep link on the app's scheme is a social sign-in callback.</summary>
    public bool IsCallback(string? url)
        => url is not null
           && Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Scheme.Equals(_app.Scheme, StringComparison.OrdinalIgnoreCase)
           && (u.Host is "google-auth" or "apple-auth"
               || (u.Host == "oauth" && u.AbsolutePath.EndsWith("/callback", StringComparison.Ordinal)));

    // ------------------------------------------------------------------ AWS

    // Every value placed into the admin web URL is escaped. If the browser cannot be opened, the
    // pending record is cleared again so nothing is left behind.
    private SocialStep AwsBrowser(BrandInfo brand, SocialProvider provider, bool allowCreate, bool explicitBrand)
    {
        const string cloud = "aws";

        // The private half never leaves the device; only the public SPKI goes into the URL, and
        // both are kept for the finish step.
        var keys = BrowserHandoff.NewKeyPair();
        var state = BrowserHandoff.NewState();
        var url = $"{brand.AdminWebBase.TrimEnd('/')}/auth/{SocialProviders.Wire(provider)}"
            + $"?app={Uri.EscapeDataString(_app.BrokerAppId)}"
            + $"&pk={Uri.EscapeDataString(keys.PublicSpki)}"
            + $"&state={Uri.EscapeDataString(state)}";

        // Saved before the browser opens, because the callback can arrive after the process has
        // been killed and restarted.
        _pending.Save(new PendingSocial
        {
            Provider = SocialProviders.Wire(provider),
            Cloud = cloud,
            Brand = brand.Domain,
            State = state,
            StartedAtMs = NowMs,
            AllowCreate = allowCreate,
            ExplicitBrand = explicitBrand,
            PrivateKey = keys.PrivatePkcs8,
            PublicKey = keys.PublicSpki,
        });

        if (_openBrowser(url))
            return new SocialStep.InBrowser(provider);

        // Undoes the save so PendingProvider does not report a sign-in that never reached the
        // browser.
        _pending.Clear();
        return new SocialStep.Unavailable(provider);
    }

    private async Task<SocialStep> FinishAwsAsync(BrandInfo brand, SocialProvider provider, string idToken, string email, string name, bool allowCreate, bool explicitBrand, CancellationToken ct)
    {
        // The provider sign-in keys on the email, so without one there is nothing to sign in with.
        if (string.IsNullOrWhiteSpace(email))
            return new SocialStep.Failed(provider, "no_email");

        // Registration is only attempted on the sign-up gesture.
        var isNew = allowCreate && !await _aws(brand).RegisterAsync(provider, idToken, name, ct).ConfigureAwait(false);

        var outcome = await _gateway.SignInWithProviderTokenAsync(brand, email, idToken, explicitBrand, ct).ConfigureAwait(false);
        return outcome switch
        {
            SignInOutcome.Success s => new SocialStep.SignedIn(s.Brand, provider, isNew),
            SignInOutcome.Failure f when (!allowCreate && f.Error is CognitoApiException { ErrorType: "UserNotFoundException" or "NotAuthorizedException" })
                => new SocialStep.NoAccount(provider, email),
            SignInOutcome.MfaRequired => new SocialStep.Failed(provider, "mfa"),
            _ => new SocialStep.Failed(provider, "sign_in"),
        };
    }

    // ------------------------------------------------------------------ YC

    private async Task<SocialStep> YcBrowserAsync(BrandInfo brand, SocialProvider provider, bool allowCreate, bool explicitBrand, CancellationToken ct)
    {
        var redirect = YcRedirectUri(provider);
        var start = await _yc.Invoke(brand).StartAsync(provider, SocialMode.Web, redirect, ct).ConfigureAwait(false);
        // A null start means the brand's API offers no flow for this provider.
        if (start is null)
            return new SocialStep.Unavailable(provider);
        if (start.AuthorizeUrl is not { } authorizeUrl)
            return new SocialStep.Failed(provider, "no_authorize_url");

        _pending.Save(new PendingSocial
        {
            Provider = SocialProviders.Wire(provider),
            Cloud = "yc",
            Brand = brand.Domain,
            State = start.State!,
            StartedAtMs = NowMs,
            AllowCreate = allowCreate,
            ExplicitBrand = explicitBrand,
            CodeVerifier = start.CodeVerifier,
            Nonce = start.Nonce,
            RedirectUri = redirect,
        });

        // The record is already saved here for the same restart reason as on AWS.
        if (_openBrowser(authorizeUrl))
            return new SocialStep.InBrowser(provider);
        _pending.Clear();
        return new SocialStep.Unavailable(provider);
    }

    private async Task<SocialStep> FinishYcAsync(
        BrandInfo brand, SocialProvider provider,
        IReadOnlyDictionary<string, string> fields, bool explicitBrand, CancellationToken ct)
    {
        var result = await _yc.Invoke(brand).FinishAsync(provider, fields, ct).ConfigureAwait(false);
        return result switch
        {
            YcSocialFinish.SignedIn s => new SocialStep.SignedIn((await _gateway.AdoptSocialAsync(brand, s.Tokens, explicitBrand, ct).ConfigureAwait(false)).Brand, provider, s.IsNewUser),
            YcSocialFinish.LinkRequired l => new SocialStep.LinkRequired(brand, provider, l.Email, l.Ticket),
            YcSocialFinish.LinkedElsewhere => new SocialStep.LinkedElsewhere(provider),
            YcSocialFinish.NotConfigured => new SocialStep.Unavailable(provider),
            YcSocialFinish.Failed f => new SocialStep.Failed(provider, f.Code),
            _ => new SocialStep.Failed(provider, "unknown"),
        };
    }

    // ------------------------------------------------------------------ shared

    internal static Dictionary<string, string> Query(string raw)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Splitting happens before unescaping, so an encoded '&' or '=' stays inside its value. A
        // pair with no name or no '=' is dropped, and a repeated name keeps its last value.
        foreach (var pair in raw.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            if (i > 0)
                d[Uri.UnescapeDataString(pair[..i].Replace('+', ' '))] = Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '));
        }
        return d;
    }
}
