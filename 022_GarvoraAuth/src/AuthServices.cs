using System.IO;
using System.Net.Http;
using Garvora.Auth.Aws;
using Garvora.Auth.Contour;
using Garvora.Auth.Login;
using Garvora.Auth.Net;
using Garvora.Auth.Orders;
using Garvora.Auth.Session;
using Garvora.Auth.Social;
using Garvora.Auth.Storage;
using Garvora.Auth.Yc;
using Garvora.Core.Cache;
using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Staff;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>The composition root, shared by every app — constructed once per app, never
/// subclassed: apps get SEPARATE instances over DISJOINT data dirs / secret stores as a
/// consequence of having separate <c>layout</c> roots, not of different
/// <c>AuthServices</c> types. A future need to differ is satisfied by a <em>parameter</em>
/// here — never by diverging copies of this class.</summary>
public sealed class AuthServices
{
    private AuthServices(
        AuthHttp http,
        SessionManager sessions,
        ContourPrefs contour,
        AuthGateway gateway,
        SocialSignIn social,
        CloudStorage storage,
        SwrCache cache,
        ISecretStore secrets,
        StaffLocationScope staffScope,
        SocialAppConfig app,
        IDeviceCodeApi deviceCode,
        InstallIdStore installId)
    {
        Http = http;
        Sessions = sessions;
        Contour = contour;
        Gateway = gateway;
        Social = social;
        Storage = storage;
        Cache = cache;
        Secrets = secrets;
        StaffScope = staffScope;
        App = app;
        DeviceCode = deviceCode;
        InstallId = installId;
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
    public CacheScoping CacheScoping { get; private set; }
    public ISecretStore Secrets { get; }
    public StaffLocationScope StaffScope { get; }

    /// <param name="secrets">Windows Credential Manager in production · in-memory in
    /// tests.</param>
    /// <param name="layout">The app's `%APPDATA%\{AppId-Prefix}\` tree — holds
    /// `contour.json` / `install-id` under it.</param>
    /// <param name="openBrowser">Opens the system browser for the hosted-UI (AWS social)
    /// redirect sign-in — never reimplemented by an app.</param>
    /// <param name="http">Optional transport override (e.g. a test double).</param>
    public static AuthServices Create(
        ISecretStore secrets,
        AppDataLayout layout,
        SocialAppConfig socialApp,
        Func<string, bool> openBrowser,
        ICoreLog? log = null,
        HttpClient? http = null)
    {
        // Defaulted once here so every component below receives a non-null log.
        log ??= NullCoreLog.Instance;

        var clock = new SkewedClock();
        // When a client is supplied, that same HttpClient also backs the cloud reads further down.
        // Without one, auth and cloud each get their own client.
        var authHttp = http is null
            ? AuthHttp.CreateDefault(clock)
            : new AuthHttp(http, clock);

        // A null layout passes a null path rather than throwing. The install-id store below
        // follows the same rule.
        var contour = new ContourPrefs(
            layout is not null ? Path.Combine(layout.Root, "contour.json") : null);
        // The sticky contour is read through a lambda on each call, so a later SaveSticky or
        // ClearSticky is seen without rebuilding the session manager.
        var sessions = new SessionManager(
            secrets,
            authHttp,
            sticky: () => contour.Sticky,
            log: log);

        var cognito = new CognitoIdpClient(authHttp);
        // The yc and qr factories take the brand per call, so one gateway can build a client for
        // whichever brand the contour resolves.
        var gateway = new AuthGateway(
            sessions,
            ContourResolver.Create(contour, authHttp),
            new PrefsSticky(contour),
            yc: b => new YcAuthClient(b, authHttp),
            qr: b => new QrAuthRepository(sessions, authHttp, b),
            cognitoDirect: cognito,
            log: log);

        var social = new SocialSignIn(
            gateway,
            new PendingSocialStore(secrets),
            openBrowser,
            socialApp,
            aws: b => new AwsSocialHttp(b, authHttp),
            yc: b => new YcSocialHttp(b, authHttp));

        // Without a layout, every Create gets a fresh temp directory with a random suffix, so no
        // cached rows outlive the instance or are shared between instances.
        var cacheDir = layout?.SwrCache ?? Path.Combine(Path.GetTempPath(),
            "garvora-swr-" + Guid.NewGuid().ToString("N"));
        var cache = new SwrCache(cacheDir);

        // Storage cached-read and the public reads share one HTTP seam and one reply cache.
        var cloudHttp = new GarvoraHttpClient(http ?? new HttpClient(), log: log);
        var publicHttp = new PublicHttpStore(cloudHttp, cache);
        // Orders list decorated with the canonical order state, refreshing claims as needed.
        var ordersList = new OrderCanonRead(
            new SessionOrdersListAuth(sessions),
            authHttp,
            publicHttp.GetPublicAsync,
            sessions.RefreshClaimsAsync,
            log);
        // Owner-facing cloud reads over the signed-in session.
        var storage = new CloudStorage(sessions, publicHttp, ordersList);
        // A cache read after logout is a leak: sweep on every sign-out/switch.
        sessions.SessionCleared += cache.Clear;
        sessions.AccountSwitched += cache.Clear;

        // Staff location scope: the transport may answer a non-success status —
        // never `EnsureSuccess`; the scope reads the status.
        var staffScope = new StaffLocationScope(
            sessions,
            async (url, bearer, ct) =>
            {
                // The status is passed through unchecked, so a 403 or 404 reaches the scope as
                // data instead of an exception.
                var reply = await authHttp.GetAsync(url, bearer, ct).ConfigureAwait(false);
                return (reply.Status, reply.Text);
            },
            cache);

        var installId = new InstallIdStore(
            layout is not null ? Path.Combine(layout.Root, "install-id") : null);

        return new AuthServices(authHttp, sessions, contour, gateway, social, storage, cache,
            secrets, staffScope, socialApp, new DeviceCodeClient(sessions, authHttp), installId);
    }

    /// <summary>Switch the stale-while-revalidate cache to PER-ACCOUNT partitioning (keyed by
    /// the session's cache account key). Clear-on-logout/switch is unwired so accounts cannot
    /// read each other's rows, and switching back to a signed-in account hydrates the SAME
    /// partition. Opt-in per app.</summary>
    public void UsePerAccountCache()
    {
        // Makes repeated calls a no-op, so the partition delegate is installed only once.
        if (CacheScoping == CacheScoping.PerAccount) return;
        Sessions.SessionCleared -= Cache.Clear;
        Sessions.AccountSwitched -= Cache.Clear;
        // Evaluated on each cache access, so the partition follows whichever account is current,
        // not the one active when this ran.
        Cache.Partition = () => Sessions.CacheAccountKey;
        CacheScoping = CacheScoping.PerAccount;
    }

    /// <summary>IStickyStore adapter over <see cref="ContourPrefs"/> (persisted client state
    /// of the sticky contour).</summary>
    private sealed class PrefsSticky : IStickyStore
    {
        private readonly ContourPrefs _prefs;
        public PrefsSticky(ContourPrefs prefs) => _prefs = prefs;
        public void Save(BrandCircuit circuit, string brandDomain) => _prefs.SaveSticky(circuit, brandDomain);
        public void Clear() => _prefs.ClearSticky();
    }
}
