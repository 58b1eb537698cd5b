using System.Net.Http;
using Garvora.Auth.Aws;
using Garvora.Auth.Contour;
using Garvora.Auth.Login;
using Garvora.Auth.Net;
using Garvora.Auth.Session;
using Garvora.Auth.Social;
using Garvora.Auth.Storage;
using Garvora.Auth.Yc;
using Garvora.Core.Cache;
using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Staff;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>
/// The composition root: wires every seam together so an app calls one thing
/// instead of juggling clocks, stores, and transports.
///
/// Network: <see cref="Http"/> — the shared clock-skew-aware transport.
/// Identity: <see cref="Sessions"/> · <see cref="Contour"/> · <see cref="Gateway"/>
/// · <see cref="Social"/>. Data plane: <see cref="Cache"/> · <see cref="Storage"/>
/// · <see cref="StaffScope"/> — the SWR cache and the public HTTP store share ONE
/// cache instance, and every session clear or account switch arriving through
/// <see cref="Sessions"/> wipes it.
/// </summary>
public sealed class AuthServices {
    /// <summary>
    /// Adapts ContourPrefs to the gateway's sticky-store seam, so the gateway saves and clears the
    /// sticky circuit in the same prefs the session manager reads.
    /// </summary>
    private sealed class PrefsSticky(ContourPrefs prefs) : IStickyStore {
        public void Save(BrandCircuit circuit, string? brandDomain) => prefs.SaveSticky(circuit, brandDomain);
        public void Clear() => prefs.ClearSticky();
    }

    AuthServices(AuthHttp http, SessionManager sessions, ContourPrefs contour,
        AuthGateway gateway, SocialSignIn social, CloudStorage storage, SwrCache cache,
        ISecretStore secrets, StaffLocationScope staffScope, SocialAppConfig app, IDeviceCodeApi deviceCode,
        InstallIdStore installId) {
        App = app;
        DeviceCode = deviceCode;
        InstallId = installId;
        Http = http; Sessions = sessions; Contour = contour; Gateway = gateway; Social = social;
        Storage = storage; Cache = cache; Secrets = secrets; StaffScope = staffScope;
    }

    public AuthHttp Http { get; }
    public SessionManager Sessions { get; }
    public ContourPrefs Contour { get; }
    public AuthGateway Gateway { get; }
    public SocialSignIn Social { get; }
    public SocialAppConfig App { get; }
    public IDeviceCodeApi DeviceCode { get; }
    public InstallIdStore InstallId { get; }
    public CloudStorage Storage { get; }
    public SwrCache Cache { get; }
    public ISecretStore Secrets { get; }
    public StaffLocationScope StaffScope { get; }

    /// <param name="secrets">Per-OS token store. The one seam with no default.</param>
    /// <param name="layout">Where every local file lives; its <c>SwrCache</c> folder backs the
    /// read cache and its <c>Root</c> backs the contour/install-id prefs. With no layout the cache
    /// falls back to a temp-dir folder.</param>
    /// <param name="socialApp">Sign-in client configuration.</param>
    /// <param name="openBrowser">Launch a URL in the user's own browser.</param>
    public static AuthServices Create(
        ISecretStore secrets,
        AppDataLayout? layout,
        SocialAppConfig socialApp,
        Func<string, bool> openBrowser,
        ICoreLog? log = null,
        HttpClient? http = null) {
        log ??= NullCoreLog.Instance;
        var clock = new SkewedClock();
        // A caller-supplied HttpClient is shared by the auth transport and by coreHttp below.
        // Without one, the two use separate clients.
        var transport = http is null
            ? AuthHttp.CreateDefault(clock)
            : new AuthHttp(http, clock);
        var contour = new ContourPrefs(layout is null ? null : Path.Combine(layout.Root, "contour.json"));
        // Sticky is passed as a delegate so the session manager always reads the current value
        // rather than a snapshot taken at setup.
        var sessions = new SessionManager(secrets, transport,
            sticky: () => contour.Sticky, log: log);
        var aws = new CognitoIdpClient(transport, "https://cognito-idp.us-east-1.amazonaws.com/");
        var gateway = new AuthGateway(sessions,
            ContourResolver.Create(contour, transport), new PrefsSticky(contour), aws,
            b => new YcAuthClient(b, transport),
            b => new QrAuthRepository(sessions, transport, b),
            log: log);
        var social = new SocialSignIn(gateway, new PendingSocialStore(secrets), openBrowser, socialApp,
            b => new AwsSocialHttp(b, transport),
            b => new YcSocialHttp(b, transport));
        // With no layout, each process gets a fresh random temp folder, so the cache does not
        // persist across runs.
        var cacheDir = layout?.SwrCache ?? Path.Combine(Path.GetTempPath(), "garvora-swr-" + Guid.NewGuid().ToString("N"));
        var cache = new SwrCache(cacheDir);
        var coreHttp = new GarvoraHttpClient(http ?? new HttpClient(), log: log);
        var storage = new CloudStorage(sessions, new PublicHttpStore(coreHttp, cache));
        // These handlers must be attached before anything signs in. Otherwise data cached for one
        // account can be served after a sign-out or account switch.
        sessions.SessionCleared += cache.Clear;
        sessions.AccountSwitched += cache.Clear;
        // The staff scope shares the same cache, so it is wiped by the same session events. It
        // sees only the status and text of each reply.
        var staffScope = new StaffLocationScope(sessions, async (url, bearer, ct) => {
            AuthReply r = await transport.GetAsync(url, bearer, ct).ConfigureAwait(false);
            return (r.Status, r.Text);
        }, cache);
        // With no layout the install-id path is null, as is the contour path above, and
        // InstallIdStore decides how to handle that.
        var installId = new InstallIdStore(layout is null ? null : Path.Combine(layout.Root, "install-id"));
        return new AuthServices(transport, sessions, contour, gateway, social, storage, cache, secrets, staffScope, socialApp, new DeviceCodeClient(sessions, transport), installId);
    }
}
