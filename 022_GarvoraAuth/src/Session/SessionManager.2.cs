/*
 * Holds the signed-in session: tokens live in a TokenStore backed by the secret store, and a QR
 * session record is mirrored alongside them. From the current tokens the class derives identity
 * claims, the brand, the storage gateway and the S3 client. Token reads go through
 * EnsureFreshAsync, which returns stored tokens until they expire and then refreshes through
 * RefreshAsync. RefreshAsync lets one refresh run at a time and picks Cognito or the YC API by the
 * tokens' circuit. Credential caches are dropped whenever tokens are adopted, cleared or made
 * dormant. A final refresh rejection either wipes the session or keeps the tokens as dormant,
 * depending on RetainIdentityOnRevoke.
 */
using System.Collections.Concurrent;
using Garvora.Auth.Aws;
using Garvora.Auth.Net;
using Garvora.Auth.Storage;
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Config;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Auth.Session;

/// <summary>
/// Jetton v2 SessionManager per docs/specs/jetton-v2-sdk.md §5.1, через ISecretStore.
/// </summary>
public sealed class SessionManager : IQrSessionManaging, ISessionProviding
{
    /// <summary>
    /// Secret name of the serialized QR session: read by ReadQr, written on save and after every
    /// refresh in Persist, deleted by ClearQrSessionAsync.
    /// </summary>
    public const string QrSecretName = "auth.qr-session";
    /// <summary>
    /// After throttling, BackOff blocks refresh on that circuit for 30 s. During that time
    /// RefreshAsync returns null without a network call.
    /// </summary>
    private const long BackoffMs = 30_000;

    /// <summary>
    /// Delays before each retry of a YC refresh whose response may have been lost, indexed by
    /// attempt number. Attempts 0 to 3 wait 1, 3, 6 and 10 s; attempt 4 stops, so at most four
    /// retries follow the first request.
    /// </summary>
    private static readonly int[] LostResponseRetryMs = [1_000, 3_000, 6_000, 10_000];
    /// <summary>
    /// Caps total time for those retries: a retry is skipped when elapsed time plus its delay would
    /// exceed 45 s.
    /// </summary>
    private const long LostResponseBudgetMs = 45_000;

    private readonly ISecretStore _secrets;
    private readonly AuthHttp _http;
    private readonly CognitoIdpClient _idp;
    private readonly Func<BrandInfo, IYcAuthApi> _ycClients;
    private readonly Func<Auth.Contour.StickyContour?> _sticky;
    private readonly SessionBrand _sessionBrand;
    private readonly ICoreLog _log;
    /// <summary>
    /// Injectable wait, Task.Delay by default. Used for YC retry pauses and handed to YC storage
    /// gateways.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IdentityCredentialsProvider _identityCreds;
    private readonly StorageSessionBroker _broker;
    private readonly StaffAwareCredentials _s3Credentials;
    private readonly S3Client _s3;
    private readonly S3DirectStorage _awsStorage;
    /// <summary>
    /// In-memory QR session; null until RestoreAsync or SaveQrSessionAsync runs. It is the fallback
    /// for sub, email and the signed-in check.
    /// </summary>
    private QrSession? _qr;
    /// <summary>
    /// Single permit, so only one refresh runs at a time; callers that waited re-check the store
    /// before spending the refresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Per circuit, the clock time in ms before which refresh is not attempted. A missing key reads
    /// as 0, meaning no pause.
    /// </summary>
    private readonly ConcurrentDictionary<BrandCircuit, long> _nextAttemptAtMs = new();
    /// <summary>
    /// YC storage gateways, one per brand domain (ordinal keys). Emptied by ClearSession and when
    /// the session goes dormant.
    /// </summary>
    private readonly ConcurrentDictionary<string, IStorageGateway> _ycStorages = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the credential chain. Identity credentials pull id tokens through IdTokenAsync, and
    /// the broker gets the brand base URL and tokens from this manager. Staff-aware credentials
    /// combine both with StaffIdentityAsync, and the S3 client uses them along with the owner-tag
    /// and writer-stamp callbacks. Optional dependencies default to clients built on the same
    /// AuthHttp.
    /// </summary>
    public SessionManager(
        ISecretStore secrets,
        AuthHttp http,
        CognitoIdpClient? idp = null,
        CognitoIdentityClient? identity = null,
        Func<BrandInfo, IYcAuthApi>? ycClients = null,
        Func<Auth.Contour.StickyContour?>? sticky = null,
        SessionBrand? sessionBrand = null,
        ICoreLog? log = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _secrets = secrets;
        _http = http;
        _idp = idp ?? new CognitoIdpClient(http);
        _ycClients = ycClients ?? (b => new YcAuthClient(b, http));
        // With no sticky-contour source, RestoreAsync never heals lost session labels.
        _sticky = sticky ?? (() => null);
        _sessionBrand = sessionBrand ?? SessionBrand.Shared;
        _log = log ?? NullCoreLog.Instance;
        _delay = delay ?? Task.Delay;
        Tokens = new TokenStore(secrets);
        _identityCreds = new IdentityCredentialsProvider(
            (force, ct) => IdTokenAsync(force, ct),
            identity ?? new CognitoIdentityClient(http),
            http.Clock, log: _log);
        // Only the refreshIdToken callback forces a refresh; idToken refreshes only when the
        // stored token has expired.
        _broker = new StorageSessionBroker(
            brandBaseUrl: async ct => (await BrandAsync(ct).ConfigureAwait(false)).ApiBase,
            idToken: ct => CurrentIdTokenAsync(ct),
            refreshIdToken: ct => IdTokenAsync(true, ct),
            http, _log);
        _s3Credentials = new StaffAwareCredentials(
            _identityCreds,
            _broker,
            identity: async ct => await StaffIdentityAsync(ct).ConfigureAwait(false));
        _s3 = new S3Client(
            _s3Credentials, http,
            tagger: new WriterOwnerTagger(TagWriterOwnerAsync),
            stamper: new WriterStamper(StampWriterAsync));
        _awsStorage = new S3DirectStorage(_s3);
    }

    /// <summary>Токены текущей сессии — единственный живой источник.</summary>
    public TokenStore Tokens { get; }

    /// <summary>
    /// Raised by ClearSession, which also runs when a final refresh rejection wipes the session.
    /// </summary>
    public event Action? SessionCleared;
    /// <summary>Домен сессии сменился на другого владельца (присоединение к станции).</summary>
    public event Action? AccountSwitched;

    /// <summary>
    /// Clock shared with the HTTP layer; NowSec drives expiry checks and NowMs drives backoff.
    /// </summary>
    public SkewedClock Clock => _http.Clock;

    /// <summary>Бренд текущей сессии — из её claims; до входа — легаси-бренд.</summary>
    public BrandInfo Brand => Tokens.Current?.ResolvedBrand() ?? Brands.Legacy;

    /// <summary>
    /// Reads the brand from stored tokens, or the legacy brand when there are none. As a side
    /// effect it republishes the brand to the session brand holder, then completes synchronously.
    /// </summary>
    public Task<BrandInfo> BrandAsync(CancellationToken ct = default)
    {
        var brand = Tokens.Load()?.ResolvedBrand() ?? Brands.Legacy;
        PublishBrand(brand);
        return Task.FromResult(brand);
    }

    /// <summary>
    /// With no stored tokens the circuit reads as AWS.
    /// </summary>
    public BrandCircuit CurrentCircuit => Tokens.Load()?.ResolvedCircuit() ?? BrandCircuit.Aws;

    /// <summary>Адрес cloud-WS активного бренда.</summary>
    public string WsUrl
    {
        get
        {
            // With no tokens the legacy brand's URL is used; otherwise the URL is looked up for
            // the tokens' resolved brand.
            var tokens = Tokens.Load();
            return tokens == null ? Brands.Legacy.WsUrl : Brands.WsUrlFor(tokens.ResolvedBrand());
        }
    }

    /// <summary>На YC cloud-WS нет — там живёт только API-канал контура.</summary>
    public bool CloudWsEnabled => CurrentCircuit != BrandCircuit.Yc;

    /// <summary>
    /// Storage-фасад активной сессии (jetton-yc v1 §7): на AWS — прямой S3, на YC — API
    /// /storage/*.
    /// </summary>
    public IStorageGateway Storage()
    {
        // No session, or a non-YC circuit, shares one S3 storage. A YC session gets a gateway per
        // brand domain, created once and reused until the cache is emptied.
        var tokens = Tokens.Load();
        if (tokens == null || tokens.ResolvedCircuit() != BrandCircuit.Yc) return _awsStorage;
        var brand = tokens.ResolvedBrand();
        return _ycStorages.GetOrAdd(brand.Domain, _ => new YcStorageGateway(
            brand,
            async ct => await CurrentUserSubAsync(ct).ConfigureAwait(false),
            ct => CurrentIdTokenAsync(ct),
            CurrentAccessTokenAsync,
            _http,
            delay: _delay));
    }

    /// <summary>
    /// Прямой S3 — только на AWS. На YC зовущий обязан говорить через <see cref="Storage"/>:
    /// тихий S3-запрос после бренд-смены вернул бы данные чужого контура.
    /// </summary>
    public S3Client S3 => Tokens.Current?.ResolvedCircuit() == BrandCircuit.Yc
        ? throw new InvalidOperationException("YC-контур: прямой S3 недоступен (Identity Pool есть только в AWS) — используй Storage()")
        : _s3;

    /// <summary>
    /// Доверие к писателю: без сессии — владелец; иначе решает <see cref="WriterTrustResolver"/>
    /// по контуру, наличию личности персонала и выдаче учётных данных брокером.
    /// </summary>
    public async Task<WriterTrust> WriterTrustAsync(bool refreshIfUntrusted = false, CancellationToken ct = default)
    {
        // No stored tokens means owner trust. Staff identity is looked up only off YC.
        var tokens = Tokens.Load();
        if (tokens == null) return WriterTrust.Owner;
        var staff = tokens.ResolvedCircuit() == BrandCircuit.Yc
            ? null
            : await StaffIdentityAsync(ct).ConfigureAwait(false);
        // The resolver gets a callback that asks the broker for staff credentials, passing its
        // ignore flag through. Trust holds when those credentials are non-null; without a staff
        // identity the callback yields false.
        return await WriterTrustResolver.ResolveAsync(
            tokens.ResolvedCircuit(),
            staff != null,
            refreshIfUntrusted,
            async ignore => staff is { } id
                && (await _broker.CredentialsAsync(id.Sub, id.OwnerId, ignore, ct).ConfigureAwait(false)) != null)
            .ConfigureAwait(false);
    }

    /// <summary>Cold-ворклоу (jetton v2 §8.4): восстановление из ISecretStore.</summary>
    public Task RestoreAsync(CancellationToken ct = default)
    {
        // At startup, if a QR session exists but the token store is empty, tokens are built from
        // it with no circuit or brand labels.
        _qr = ReadQr();
        if (_qr != null && Tokens.Load() == null)
        {
            // Миграция токен-хранилища из легаси-сессии.
            Tokens.Save(ToTokens(_qr, null, null));
        }
        var current = Tokens.Load();
        if (current != null)
        {
            // Tokens missing both labels take them from the sticky contour when it names an AWS
            // brand; see HealLostSessionLabels.
            var healed = HealLostSessionLabels(current, _sticky());
            if (healed != null)
            {
                CoreLogExtensions.Warn(_log, "auth", $"Метки сессии были стёрты обновлением — восстановлены из последнего входа ({healed.BrandDomain})");
                Tokens.Save(healed);
            }
        }
        var restored = Tokens.Current;
        // Published after healing so the session brand reflects any repaired labels; with no
        // tokens the holder is cleared.
        PublishBrand(restored?.ResolvedBrand() ?? Brands.Legacy);
        return Task.CompletedTask;
    }

    public Task<QrSession?> CurrentQrSessionAsync(CancellationToken ct = default)
        => Task.FromResult(_qr);

    public Task SaveQrSessionAsync(QrSession session, CancellationToken ct = default)
        => SaveQrSessionAsync(session, null, null, ct);

    /// <summary>
    /// Writes the QR secret first, then adopts tokens built from it, labelled with the given
    /// circuit and brand domain. Null arguments leave those labels unset.
    /// </summary>
    public Task SaveQrSessionAsync(QrSession session, BrandCircuit? circuit, string? brandDomain, CancellationToken ct = default)
    {
        _secrets.Write(QrSecretName, GarvoraJson.Serialize(session));
        _qr = session;
        AdoptTokens(ToTokens(session, circuit, brandDomain));
        return Task.CompletedTask;
    }

    public Task ClearQrSessionAsync(CancellationToken ct = default)
    {
        // Removes both the stored and in-memory QR session, then all token state, which raises
        // SessionCleared.
        _secrets.Delete(QrSecretName);
        _qr = null;
        ClearSession();
        return Task.CompletedTask;
    }

    public Task<bool> IsSignedInAsync(CancellationToken ct = default)
    {
        var tokens = Tokens.Load();
        // Dormant tokens count as signed out, even if a QR session is held in memory.
        if (tokens != null && tokens.Dormant) return Task.FromResult(false);
        // A present refresh token counts as signed in even when the id token has expired.
        // Otherwise unexpired tokens are needed; failing both, the result falls back to whether a
        // QR session exists.
        if (tokens != null && (tokens.RefreshToken != null || !tokens.IsExpired(Clock.NowSec)))
        {
            return Task.FromResult(true);
        }
        return Task.FromResult(_qr != null);
    }

    /// <summary>
    /// OFF-17: вызывается перед удалением сессии из-за нерабочего refresh — `true`, когда
    /// мастер-PIN уже задан (станцию НЕЛЬЗЯ перезавязывать на чужой аккаунт).
    /// </summary>
    public Func<bool>? RetainIdentityOnRevoke { get; set; }

    /// <summary>Личность станции спасена от отзыва refresh'а — вход только по PIN.</summary>
    public bool IsDormant => Tokens.Load()?.Dormant ?? false;

    /// <summary>
    /// Raised when a rejected refresh keeps the tokens as dormant instead of wiping them.
    /// </summary>
    public event Action? SessionDormant;

    /// <summary>Голый слепок claims id-токена (без сети): для узла UI, шлюзующего PIN независимо от
    /// refresh — отозванный/лопнувший refresh не равен отсутствию сессии. <c>null</c> — сессии нет.</summary>
    public string? LastKnownIdToken => Tokens.Load()?.IdToken;

    public void AdoptTokens(AuthTokens tokens)
    {
        // Owner ids are compared before and after saving. AccountSwitched fires only when a
        // previous owner existed and the new one differs: null to A raises nothing, A to B raises
        // it, and A to tokens without an owner id also raises it.
        var before = SessionClaims.OwnerId(Tokens.Current?.IdToken);
        Tokens.Save(tokens);
        // Cached identity and broker credentials belong to the old tokens, so they are dropped.
        // The YC storage cache is left as is here.
        _identityCreds.Invalidate();
        _broker.Clear();
        PublishBrand(tokens.ResolvedBrand());
        var after = SessionClaims.OwnerId(tokens.IdToken);
        if (before != null && after != before) AccountSwitched?.Invoke();
    }

    public void ClearSession()
    {
        // Clears tokens, every credential cache and the session brand, then raises SessionCleared.
        // The QR secret and the in-memory QR session are left untouched.
        Tokens.Clear();
        _identityCreds.Invalidate();
        _broker.Clear();
        _ycStorages.Clear();
        _sessionBrand.Clear();
        SessionCleared?.Invoke();
    }

    /// <summary>
    /// Drops cached credentials without touching the tokens.
    /// </summary>
    internal void InvalidateCredentials()
    {
        _identityCreds.Invalidate();
        _broker.Clear();
    }

    public async Task<string?> CurrentIdTokenAsync(CancellationToken ct = default)
    {
        return await IdTokenAsync(false, ct).ConfigureAwait(false);
    }

    public async Task<string?> CurrentAccessTokenAsync(CancellationToken ct = default)
    {
        // Null when there is no session, it is dormant, there is no refresh token, the circuit is
        // in backoff, or the refresh failed.
        return (await EnsureFreshAsync(false, ct).ConfigureAwait(false))?.AccessToken;
    }

    public async Task<bool> RefreshClaimsAsync(CancellationToken ct = default)
    {
        // Forces a refresh whatever the expiry. It is also true when another caller's refresh had
        // already replaced the tokens.
        return await EnsureFreshAsync(true, ct).ConfigureAwait(false) != null;
    }

    public async Task<string> CurrentUserSubAsync(CancellationToken ct = default)
    {
        // Takes sub from a fresh id token or the last stored one, then the QR session. Throws
        // NotAuthenticated only when neither has it.
        var sub = Jwt.Claim(await ClaimsTokenAsync(ct).ConfigureAwait(false), "sub");
        if (sub != null) return sub;
        if (_qr != null) return _qr.Sub;
        throw GarvoraCoreException.NotAuthenticated();
    }

    public async Task<string> CurrentOwnerIdAsync(CancellationToken ct = default)
    {
        // custom:ownerId: у персонала sub ≠ ownerId.
        var claims = await ClaimsTokenAsync(ct).ConfigureAwait(false);
        // A blank ownerId falls back to sub, so a token without the claim resolves to its own sub.
        var ownerId = Jwt.Claim(claims, "custom:ownerId");
        if (!string.IsNullOrWhiteSpace(ownerId)) return ownerId!;
        return await CurrentUserSubAsync(ct).ConfigureAwait(false);
    }

    public async Task<string?> CurrentRoleAsync(CancellationToken ct = default)
    {
        var role = Jwt.Claim(await ClaimsTokenAsync(ct).ConfigureAwait(false), "custom:role");
        // A missing or whitespace-only role becomes null.
        return role is { } r && !string.IsNullOrWhiteSpace(r) ? r : null;
    }

    public async Task<string?> CurrentNameAsync(CancellationToken ct = default)
    {
        var name = Jwt.Claim(await ClaimsTokenAsync(ct).ConfigureAwait(false), "name");
        if (name != null && !string.IsNullOrWhiteSpace(name)) return name;
        var email = await CurrentEmailAsync(ct).ConfigureAwait(false);
        var at = email?.IndexOf('@') ?? -1;
        return at > 0 ? email![..at] : null;
    }

    public async Task<string?> CurrentEmailAsync(CancellationToken ct = default)
    {
        // Спека §12.4: локальный слепок QR — источник email, без сети.
        if (_qr != null && !string.IsNullOrEmpty(_qr.Email)) return _qr.Email;
        // After the QR snapshot, the id token claim is tried. Cognito user attributes are queried
        // only on AWS; Cognito and network errors yield null, and other exceptions propagate.
        var email = Jwt.Claim(await ClaimsTokenAsync(ct).ConfigureAwait(false), "email");
        if (email != null) return email;
        // Вне AWS запрос в Cognito невозможен — User Pool другой.
        if (CurrentCircuit != BrandCircuit.Aws) return null;
        try
        {
            var access = await CurrentAccessTokenAsync(ct).ConfigureAwait(false);
            var attrs = access == null ? null : await _idp.GetUserAttributesAsync(access, ct).ConfigureAwait(false);
            return attrs?.GetValueOrDefault("email");
        }
        catch (Exception ex) when (ex is CognitoApiException || AuthHttp.IsNetwork(ex))
        {
            return null;
        }
    }

    private async Task<string?> ClaimsTokenAsync(CancellationToken ct)
    {
        try
        {
            // Any failure except cancellation, or a null token, falls back to the last stored id
            // token even if expired or dormant, so claims stay readable offline.
            var idToken = await CurrentIdTokenAsync(ct).ConfigureAwait(false);
            if (idToken != null) return idToken;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // id-токен истёк/отвергнут — берём последний сохранённый.
        }
        return LastKnownIdToken;
    }

    private async Task<string?> IdTokenAsync(bool force, CancellationToken ct)
    {
        var fresh = await EnsureFreshAsync(force, ct).ConfigureAwait(false);
        return fresh?.IdToken;
    }

    /// <summary>
    /// Личность персонала (sub ≠ ownerId) для доступа через брокер; у владельца и на YC — <c>null</c>.
    /// </summary>
    private async Task<(string Sub, string OwnerId)?> StaffIdentityAsync(CancellationToken ct)
    {
        // Staff means sub and custom:ownerId are both present after trimming and differ: sub "u1"
        // with ownerId "o1" gives ("u1", "o1"). Owners, YC and missing claims give null.
        var tokens = Tokens.Load();
        if (tokens == null || tokens.ResolvedCircuit() == BrandCircuit.Yc) return null;
        var token = await CurrentIdTokenAsync(ct).ConfigureAwait(false);
        var ownerId = Jwt.Claim(token, "custom:ownerId")?.Trim();
        var sub = Jwt.Claim(token, "sub")?.Trim();
        if (string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(sub) || ownerId == sub) return null;
        return (sub!, ownerId!);
    }

    /// <summary>
    /// Значение метки владельца для записи в бакет; на YC и без сессии — <c>null</c>.
    /// </summary>
    private async Task<string?> TagWriterOwnerAsync(string bucket, ResolvedS3Credentials creds, CancellationToken ct)
    {
        var tokens = Tokens.Load();
        // No owner tag on YC or without a session.
        if (tokens == null || tokens.ResolvedCircuit() == BrandCircuit.Yc) return null;
        string? owner = null;
        try
        {
            // If the owner id cannot be resolved, the tag is still built, with a null owner.
            owner = await CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        }
        catch (GarvoraCoreException)
        {
            // Без ownerId метка строится без владельца.
        }
        var staff = await StaffIdentityAsync(ct).ConfigureAwait(false);
        // Bucket, the brand's orders bucket, owner, staff flag and broker use all go to
        // WriterOwnerTag.HeaderValue.
        return WriterOwnerTag.HeaderValue(bucket, tokens.ResolvedBrand().OrdersBucket, owner, staff != null, creds.Broker);
    }

    /// <summary>
    /// Печать писателя для записываемого объекта; на YC и без сессии — <c>null</c>.
    /// </summary>
    private async Task<WriterStamp?> StampWriterAsync(string bucket, string key, ResolvedS3Credentials creds, CancellationToken ct)
    {
        var tokens = Tokens.Load();
        if (tokens == null || tokens.ResolvedCircuit() == BrandCircuit.Yc) return null;
        var token = await CurrentIdTokenAsync(ct).ConfigureAwait(false);
        if (token == null) return null;
        var rawSub = Jwt.Claim(token, "sub")?.Trim();
        var mapped = Jwt.Claim(token, "custom:userId")?.Trim();
        // Canonical id prefers custom:userId over sub. The actor prefers a non-blank name, else
        // the email.
        var canonical = !string.IsNullOrEmpty(mapped) ? mapped : rawSub;
        var staff = await StaffIdentityAsync(ct).ConfigureAwait(false);
        var actor = Jwt.Claim(token, "name") is { } n && !string.IsNullOrWhiteSpace(n) ? n : Jwt.Claim(token, "email");
        // Role is "owner" for non-staff. For staff it is custom:role, or an empty string when that
        // claim is missing.
        return WriterStampRules.Stamp(
            bucket, key, canonical, rawSub, actor,
            staff != null ? Jwt.Claim(token, "custom:role") ?? "" : "owner",
            staff != null, creds.Broker);
    }

    private async Task<AuthTokens?> EnsureFreshAsync(bool force, CancellationToken ct)
    {
        // Order of checks: no tokens gives null; dormant gives null; unexpired and not forced
        // returns the stored tokens without network; no refresh token gives null; otherwise
        // refresh.
        var tokens = Tokens.Load();
        if (tokens == null) return null;
        // Спящая сессия не оживает без входа (OFF-17): данные рабочие, вход — только по PIN.
        if (tokens.Dormant) return null;
        if (!force && !tokens.IsExpired(Clock.NowSec)) return tokens;
        if (tokens.RefreshToken == null) return null;
        return await RefreshAsync(tokens, ct).ConfigureAwait(false);
    }

    private async Task<AuthTokens?> RefreshAsync(AuthTokens original, CancellationToken ct)
    {
        // Контур фиксируется один раз: смена бренда посреди refresh не должна
        // переключить ни клиент, ни слот в токене.
        var circuit = original.ResolvedCircuit();
        var refreshToken = original.RefreshToken;
        if (refreshToken == null) return null;
        // Пауза после троттлинга — своя у каждого контура: AWS-троттлинг YC не касается и наоборот.
        if (Clock.NowMs < _nextAttemptAtMs.GetValueOrDefault(circuit)) return null;

        // Only the wait honors ct. The network calls use CancellationToken.None, so a started
        // refresh completes and persists; cancellation is raised only afterwards.
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        AuthTokens? result;
        try
        {
            var latest = Tokens.Load();
            if (latest == null || latest.Dormant) return null;
            // A changed id token means another caller refreshed or adopted tokens while this one
            // waited, so those are returned and the refresh token is not spent again.
            if (latest.IdToken != original.IdToken) return latest;

            result = circuit == BrandCircuit.Yc
                ? await RefreshOnYcAsync(original, refreshToken).ConfigureAwait(false)
                : await RefreshOnAwsAsync(original, refreshToken).ConfigureAwait(false);
        }
        finally
        {
            _refreshGate.Release();
        }
        ct.ThrowIfCancellationRequested();
        return result;
    }

    private async Task<AuthTokens?> RefreshOnAwsAsync(AuthTokens original, string refreshToken)
    {
        try
        {
            var refreshed = await _idp.InitiateRefreshAsync(original.ClientId, refreshToken, CancellationToken.None).ConfigureAwait(false);
            // Метки сессии переносятся с исходных токенов.
            return Persist(refreshed.KeepingSessionLabelsOf(original));
        }
        catch (CognitoApiException ex)
        {
            // Final rejections revoke the session. Throttling pauses only the AWS circuit. Other
            // Cognito errors, like network failures, keep the session and return null.
            switch (ex.ErrorType)
            {
                case "NotAuthorizedException":
                case "UserNotFoundException":
                case "PasswordResetRequiredException":
                case "UserNotConfirmedException":
                    CoreLogExtensions.Warn(_log, "auth", $"Обновление токена отвергнуто окончательно ({ex.ErrorType})");
                    RevokeSession(original);
                    return null;
                case "TooManyRequestsException":
                case "LimitExceededException":
                    BackOff(BrandCircuit.Aws);
                    CoreLogExtensions.Warn(_log, "auth", $"Обновление токена — троттлинг, пауза {BackoffMs} мс");
                    return null;
                default:
                    CoreLogExtensions.Warn(_log, "auth", $"Временный отказ обновления ({ex.ErrorType}) — сессия сохранена");
                    return null;
            }
        }
        catch (Exception ex) when (AuthHttp.IsNetwork(ex))
        {
            CoreLogExtensions.Warn(_log, "auth", "Нет сети при обновлении токена — сессия сохранена");
            return null;
        }
    }

    private async Task<AuthTokens?> RefreshOnYcAsync(AuthTokens original, string refreshToken)
    {
        // Only network failures that may have reached the server are retried, with the same
        // refresh token. Unlike AWS, a success is persisted as returned, with no label carry-over.
        var brand = original.ResolvedBrand();
        var started = Environment.TickCount64;
        var maybeRotated = false;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var refreshed = await _ycClients(brand).RefreshAsync(refreshToken, null, CancellationToken.None).ConfigureAwait(false);
                return Persist(refreshed);
            }
            catch (YcAuthException ex)
            {
                switch (ex.Code)
                {
                    case "invalid_token":
                    case "user_not_found":
                    case "user_disabled":
                        CoreLogExtensions.Warn(_log, "auth", $"Обновление YC-токена отвергнуто окончательно ({ex.Code})");
                        RevokeSession(original);
                        return null;
                    case "too_many_requests":
                        // Pauses only the YC circuit; no log line is written for this case.
                        BackOff(BrandCircuit.Yc);
                        return null;
                    default:
                        CoreLogExtensions.Warn(_log, "auth", $"Временный отказ обновления YC ({ex.Code}) — сессия сохранена");
                        return null;
                }
            }
            catch (Exception ex) when (AuthHttp.IsNetwork(ex))
            {
                // Once any failure may have reached the server, the flag stays set for later
                // attempts.
                maybeRotated = maybeRotated || AuthHttp.MayHaveReachedServer(ex);
                // Elapsed time uses the machine tick count, not the skewed clock. Example at
                // attempt 2: 38 s elapsed plus 6 s is 44 s, so it retries; at 40 s, 46 s exceeds
                // the budget and it stops.
                var elapsed = Environment.TickCount64 - started;
                if (!maybeRotated
                    || attempt >= LostResponseRetryMs.Length
                    || elapsed + LostResponseRetryMs[attempt] > LostResponseBudgetMs)
                {
                    // Запрос не дошёл до сервера или повторы исчерпаны — сессия остаётся как есть.
                    CoreLogExtensions.Warn(_log, "auth", $"Нет сети при обновлении YC-токена — сессия сохранена (maybeRotated={maybeRotated})");
                    return null;
                }
                CoreLogExtensions.Warn(_log, "auth", $"YC refresh: ответ мог потеряться — повтор тем же токеном через {LostResponseRetryMs[attempt]} мс");
                // Like the request itself, the wait ignores cancellation.
                await _delay(TimeSpan.FromMilliseconds(LostResponseRetryMs[attempt]), CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>OFF-17: смерть refresh спасает личность станции, а не её сессию.</summary>
    private void RevokeSession(AuthTokens original)
    {
        var retain = false;
        // If the callback throws, the error is logged and retain stays false, so the session is
        // wiped.
        try { retain = RetainIdentityOnRevoke?.Invoke() ?? false; }
        catch (Exception ex) { CoreLogExtensions.Warn(_log, "auth", "проверка станции при отказе refresh", ex); }
        if (!retain)
        {
            CoreLogExtensions.Warn(_log, "auth", "Сессия стёрта");
            ClearSession();
            return;
        }
        CoreLogExtensions.Warn(_log, "auth", "Refresh отвергнут — личность сохранена для режима кассы по PIN (OFF-17)");
        // Keeps the id and access tokens but drops the refresh token and marks them dormant. After
        // that EnsureFreshAsync returns null and IsSignedInAsync is false until new tokens are
        // adopted. Unlike ClearSession, the session brand and QR data are kept.
        Tokens.Save(original with { RefreshToken = null, Dormant = true });
        _identityCreds.Invalidate();
        _broker.Clear();
        _ycStorages.Clear();
        SessionDormant?.Invoke();
    }

    private AuthTokens Persist(AuthTokens refreshed)
    {
        // The token store takes the response as is; only the QR record keeps its previous refresh
        // token when the response has none.
        Tokens.Save(refreshed);
        if (_qr is { } qr)
        {
            var updated = qr with
            {
                IdToken = refreshed.IdToken,
                AccessToken = refreshed.AccessToken,
                RefreshToken = refreshed.RefreshToken ?? qr.RefreshToken,
            };
            _secrets.Write(QrSecretName, GarvoraJson.Serialize(updated));
            _qr = updated;
        }
        return refreshed;
    }

    private void BackOff(BrandCircuit circuit)
    {
        // With NowMs at 1,000,000, the next refresh on that circuit is allowed from 1,030,000.
        _nextAttemptAtMs[circuit] = Clock.NowMs + BackoffMs;
    }

    private void PublishBrand(BrandInfo brand)
    {
        // Бренд — только ярлык уже существующей сессии; без сессии он сбрасывается.
        if (Tokens.Current == null) { _sessionBrand.Clear(); return; }
        _sessionBrand.Set(brand);
    }

    private QrSession? ReadQr()
    {
        // A missing or unparseable secret yields no QR session.
        return GarvoraJson.TryDeserialize<QrSession>(_secrets.Read(QrSecretName), out var qr) ? qr : null;
    }

    /// <summary>
    /// Circuit and brand domain stay null unless given; other fields are copied from the QR
    /// session.
    /// </summary>
    private static AuthTokens ToTokens(QrSession s, BrandCircuit? circuit, string? brandDomain) => new()
    {
        IdToken = s.IdToken,
        AccessToken = s.AccessToken,
        RefreshToken = s.RefreshToken,
        ClientId = s.ClientId,
        UserPoolId = s.UserPoolId,
        Circuit = circuit is { } c ? CircuitWire.Of(c) : null,
        BrandDomain = brandDomain,
    };

    /// <summary>
    /// Возвращает метки AWS-сессии из последнего входа, если они стёрты; иначе <c>null</c>.
    /// </summary>
    internal static AuthTokens? HealLostSessionLabels(AuthTokens tokens, Auth.Contour.StickyContour? sticky)
    {
        // Heals only when both labels are missing, the sticky contour is AWS with a non-blank
        // domain, and that domain maps to a known AWS brand. The result gets circuit "aws" and the
        // sticky domain; in every other case it is null.
        if (tokens.Circuit != null || tokens.BrandDomain != null) return null;
        if (sticky == null || sticky.Circuit != BrandCircuit.Aws) return null;
        if (string.IsNullOrWhiteSpace(sticky.BrandDomain)) return null;
        var brand = Brands.ByDomain(sticky.BrandDomain);
        if (brand == null || brand.Circuit != BrandCircuit.Aws) return null;
        return tokens with { Circuit = "aws", BrandDomain = sticky.BrandDomain };
    }
}
