using System.Collections.Concurrent;
using Garvora.Auth.Aws;
using Garvora.Auth.Contour;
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
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Auth.Session;

/// <summary>
/// Сессия: сохранённые токены, их обновление и прямой доступ к хранилищу. Два контура: AWS
/// (Cognito + credential-brokered S3) и YC (S3-совместимый Gateway бренда).
/// Контур выбирает тег <see cref="AuthTokens.Circuit"/> в сохранённых токенах; тег принадлежит
/// сессии и перезаписывается любым входом.
/// </summary>
public sealed class SessionManager
    : IQrSessionManaging, ISessionProviding
{
    /// <summary>
    /// Имя секрета с полным <see cref="QrSession"/> — писатель/чтец обязаны совпадать.
    /// Прежний источник истины сессии; сейчас играет роль зеркала, которое
    /// <see cref="RestoreAsync"/> может поднять обратно.
    /// </summary>
    public const string QrSecretName = "auth.qr-session";

    /// <summary>Пауза после троттлинга провайдера.</summary>
    private const long BackoffMs = 30_000;
    private readonly ISecretStore _secrets;
    private readonly AuthHttp _http;
    private readonly CognitoIdpClient _idp;
    private readonly Func<BrandInfo, IYcAuthApi> _ycClients;
    private readonly Func<StickyContour?> _sticky;
    private readonly SessionBrand _sessionBrand;
    private readonly ICoreLog _log;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IdentityCredentialsProvider _identityCreds;
    private readonly StorageSessionBroker _broker;
    private readonly StaffAwareCredentials _s3Credentials;
    private readonly S3Client _s3;
    private readonly S3DirectStorage _awsStorage;

    /// <summary>Текущая сессия из памяти; <c>null</c> — не загружена или нет.</summary>
    private QrSession? _qr;

    /// <summary>
    /// Сериализует обновление токенов: два потока (фоновый цикл + пользователь)
    /// не должны одновременно тратить один refresh-токен.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>Повторное обновление не раньше этого момента после троттлинга.</summary>
    private readonly ConcurrentDictionary<BrandCircuit, long> _nextAttemptAtMs = new();

    /// <summary>Обновления, идущие прямо сейчас.</summary>
    private int _refreshesInFlight;

    /// <summary>
    /// Пауза refresh после обрыва связи — <b>раздельно по контурам</b>. Временный провал связи
    /// сессию не трогает; пауза снимается первым же ответом сети.
    /// </summary>
    private readonly ConcurrentDictionary<BrandCircuit, (long FreeAtMs, int Failures)> _networkPause = new();

    /// <summary>Полоса обрыва связи, мс.</summary>
    private static readonly long[] NetworkPauseMs =
    {
        15_000,
        30_000,
    };

    /// <summary>
    /// Gateway YC-контура — по одному на домен бренда.
    /// </summary>
    private readonly ConcurrentDictionary<string, IStorageGateway> _ycStorages =
        new(StringComparer.Ordinal);

    public SessionManager(
        ISecretStore secrets, AuthHttp http, CognitoIdpClient? idp = null,
        CognitoIdentityClient? identity = null,
        Func<BrandInfo, IYcAuthApi>? ycClients = null,
        Func<StickyContour?>? sticky = null,
        SessionBrand? sessionBrand = null,
        ICoreLog? log = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _secrets = secrets;
        _http = http;
        _idp = idp
               ?? new CognitoIdpClient(http, "https://cognito-idp.us-east-1.amazonaws.com/");
        _ycClients = ycClients ?? (b => new YcAuthClient(b, http));
        _sticky = sticky ?? (() => null);
        _sessionBrand = sessionBrand ?? SessionBrand.Shared;
        _log = log ?? NullCoreLog.Instance;
        _delay = delay ?? Task.Delay;
        Tokens = new TokenStore(secrets);

        // S3 — с credential-brokered identity: провайдер получает id-токен сессии.
        _identityCreds = new IdentityCredentialsProvider(
            (force, ct) => IdTokenAsync(force, ct),
            identity ?? new CognitoIdentityClient(
                http, "https://cognito-identity.us-east-1.amazonaws.com/"),
            http.Clock,
            null,
            null,
            _log,
            SessionPools);
        _broker = new StorageSessionBroker(
            async ct => (await BrandAsync(ct).ConfigureAwait(false)).ApiBase,
            ct => CurrentIdTokenAsync(ct), ct => IdTokenAsync(force: true, ct), http, _log);
        _s3Credentials = new StaffAwareCredentials(_identityCreds, _broker, StaffIdentityAsync);
        _s3 = new S3Client(
            _s3Credentials,
            http,
            null,
            null,
            TagWriterOwnerAsync,
            StampWriterAsync,
            null);
        _awsStorage = new S3DirectStorage(_s3);
        // Every response on this AuthHttp lifts the network pauses for as long as the instance
        // lives.
        http.Responded += NetworkRestored;
    }

    /// <summary>
    /// Сбрасывает паузу refresh после восстановления связи: вызывается на каждом ответе
    /// любого запроса через <see cref="AuthHttp.Responded"/>.
    /// </summary>
    public void NetworkRestored()
    {
        // Горячий путь: без пауз сразу выходит.
        if (!_networkPause.IsEmpty)
            _networkPause.Clear();
    }

    public TokenStore Tokens { get; }

    /// <summary>Сессия очищена.</summary>
    public event Action? SessionCleared;

    /// <summary>
    /// Часы <see cref="AuthHttp"/> с поправкой на серверное время.
    /// </summary>
    public SkewedClock Clock => _http.Clock;

    /// <summary>
    /// Бренд текущей сессии; при отсутствии сессии — легаси-бренд.
    /// </summary>
    public BrandInfo Brand =>
        Tokens.Current?.ResolvedBrand() ?? Brands.Legacy;

    /// <inheritdoc />
    public Task<BrandInfo> BrandAsync(CancellationToken ct = default)
    {
        // Each call republishes the brand from freshly loaded tokens.
        BrandInfo brand = Tokens.Load()?.ResolvedBrand() ?? Brands.Legacy;
        PublishBrand(brand);
        return Task.FromResult(brand);
    }

    /// <summary>
    /// Контур текущей сессии; без сессии — AWS.
    /// </summary>
    public BrandCircuit CurrentCircuit => Tokens.Load()?.ResolvedCircuit() ?? BrandCircuit.Aws;

    /// <summary>
    /// Пулы Cognito текущей сессии (Identity Pool и пул пользователей); без сессии — пулы по умолчанию.
    /// </summary>
    public (string IdentityPoolId, string UserPoolId) SessionPools()
    {
        AuthTokens? tokens = Tokens.Load();
        if (tokens is null)
            return ("us-east-1:00000000-0000-0000-0000-000000000000", "us-east-1_XXXXXXXXX");
        // The user pool comes from the tokens, or from the brand when the tokens have none. The
        // identity pool is taken from whichever brand owns that user pool, and the no-session
        // defaults fill any gap.
        string userPoolId = string.IsNullOrWhiteSpace(tokens.UserPoolId)
            ? tokens.ResolvedBrand().UserPoolId
            : tokens.UserPoolId;
        var brand = tokens.ResolvedBrand();
        BrandInfo? byPool = brand.UserPoolId == userPoolId
            ? brand
            : Brands.ByUserPoolId(userPoolId);
        string? identityPool = byPool?.IdentityPoolId;
        return (
            IdentityPoolId: identityPool is { Length: > 0 }
                ? identityPool
                : "us-east-1:00000000-0000-0000-0000-000000000000",
            UserPoolId: string.IsNullOrWhiteSpace(userPoolId)
                ? "us-east-1_XXXXXXXXX"
                : userPoolId);
    }

    /// <summary>
    /// Live-сокет текущего бренда.
    /// </summary>
    public string WsUrl
    {
        get
        {
            AuthTokens? tokens = Tokens.Load();
            return tokens is null ? Brands.Legacy.WsUrl : Brands.WsUrlFor(tokens.ResolvedBrand());
        }
    }

    /// <summary>Облачный пульс включён во всех брендах.</summary>
    public bool CloudWsEnabled => true;

    /// <summary>
    /// Текущий S3-контур сессии: AWS — прямой S3, YC — Gateway бренда, по одному на домен.
    /// </summary>
    public IStorageGateway Storage()
    {
        AuthTokens? tokens = Tokens.Load();
        if (tokens is null || tokens.ResolvedCircuit() != BrandCircuit.Yc)
            return _awsStorage;
        BrandInfo brand = tokens.ResolvedBrand();
        // One gateway per brand domain. Under a race GetOrAdd may build more than one, but only
        // one is kept. The cache is emptied by ClearSession and on going dormant.
        return _ycStorages.GetOrAdd(brand.Domain, _ => new YcStorageGateway(
            brand,
            ct => CurrentUserSubAsync(ct),
            ct => CurrentIdTokenAsync(ct),
            ct => CurrentAccessTokenAsync(ct),
            _http,
            delay: _delay));
    }

    /// <summary>
    /// S3-клиент AWS-контура. На YC-контуре прямого S3 нет (Identity Pool есть только в AWS) —
    /// зовущий код обязан пройти через <see cref="Storage"/>; здесь это явная ошибка.
    /// </summary>
    public S3Client S3
    {
        get
        {
            AuthTokens? tokens = Tokens.Current;
            if (tokens is { } && tokens.ResolvedCircuit() == BrandCircuit.Yc)
                throw new InvalidOperationException(
                    "YC-контур: прямой S3 недоступен (Identity Pool есть только в AWS) — используй Storage()");
            return _s3;
        }
    }

    /// <summary>
    /// Живая проверка доверия писателя: личность сотрудника берётся непосредственно перед
    /// запросом брокера.
    /// </summary>
    public async Task<WriterTrust> WriterTrustAsync(
        bool refreshIfUntrusted = false, CancellationToken ct = default)
    {
        AuthTokens? tokens = Tokens.Load();
        if (tokens is null)
            return WriterTrust.Owner;
        (string Sub, string OwnerId)? staff = tokens.ResolvedCircuit() == BrandCircuit.Yc
            ? null
            : await StaffIdentityAsync(ct);
        return await WriterTrustResolver.ResolveAsync(
            tokens.ResolvedCircuit(),
            staff.HasValue,
            refreshIfUntrusted,
            async ignore => staff is { } id && await _broker.CredentialsAsync(id.Sub, id.OwnerId, ignore, ct) is not null);
    }

    /// <inheritdoc />
    public Task RestoreAsync(CancellationToken ct = default)
    {
        _qr = ReadQr();

        // Если токены не сохранены, а QR-зеркало есть — токены поднимаются из зеркала.
        AuthTokens? reloaded = Tokens.Reload();
        if (_qr is not null && reloaded is null)
            Tokens.Save(ToTokens(_qr));

        // Метки контура и назначения в токенах могли быть стёрты обновлением —
        // восстановить их из последнего входа своего контура.
        AuthTokens? restored = Tokens.Load();
        if (restored is { } tokens)
        {
            StickyContour? sticky = _sticky();
            AuthTokens? healed = HealLostSessionLabels(tokens, sticky);
            if (healed is { })
            {
                _log.Warn("auth", $"Метки сессии были стёрты обновлением — восстановлены из последнего входа ({healed.BrandDomain})");
                Tokens.Save(healed);
            }
        }

        // The brand is published after healing so that it reflects the restored labels; with no
        // tokens it is cleared.
        PublishBrand(Tokens.Current?.ResolvedBrand() ?? Brands.Legacy);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<QrSession?> CurrentQrSessionAsync(CancellationToken ct = default)
        => Task.FromResult(_qr);

    /// <inheritdoc />
    public Task SaveQrSessionAsync(QrSession session, CancellationToken ct = default)
        => SaveQrSessionAsync(session, circuit: null, brandDomain: null, ct);

    /// <summary>
    /// Контур и домен входа кладутся в <see cref="AuthTokens.Circuit"/> /
    /// <see cref="AuthTokens.BrandDomain"/> — тег принадлежит сессии.
    /// </summary>
    public Task SaveQrSessionAsync(QrSession session, BrandCircuit? circuit, string? brandDomain, CancellationToken ct = default)
    {
        // The mirror secret is written before memory and tokens are updated.
        _secrets.Write(QrSecretName, GarvoraJson.Serialize(session));
        _qr = session;
        AdoptTokens(ToTokens(session, circuit, brandDomain));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ClearQrSessionAsync(CancellationToken ct = default)
    {
        _secrets.Delete(QrSecretName);
        _qr = null;
        ClearSession();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> IsSignedInAsync(CancellationToken ct = default)
    {
        AuthTokens? tokens = Tokens.Load();

        // Dormant — вход есть, но online-доступа нет: клиент ведёт в разблокировку по PIN.
        if (tokens is { Dormant: true })
            return Task.FromResult(false);

        if (tokens is { } t)
        {
            // Токены свежи или refresh-токен спасает.
            if (t.RefreshToken is not null || !t.IsExpired(Clock.NowSec, 120))
                return Task.FromResult(true);
        }

        // With no usable tokens, an in-memory QR mirror alone still counts as signed in.
        return Task.FromResult(_qr is not null);
    }

    /// <summary>
    /// Если возвращает <c>true</c>, окончательный отказ refresh сохраняет личность (дормант, вход по PIN)
    /// вместо стирания сессии.
    /// </summary>
    public Func<bool>? RetainIdentityOnRevoke { get; set; }

    /// <summary>Сессия требует офлайн-PIN (дормант).</summary>
    public bool IsDormant => Tokens.Load()?.Dormant ?? false;

    /// <summary>Сессия стала дормантом.</summary>
    public event Action? SessionDormant;

    /// <summary>
    /// Последний сохранённый id-токен, без обновления.
    /// </summary>
    public string? LastKnownIdToken => Tokens.Load()?.IdToken;

    /// <summary>
    /// Принимает свежевыписанную пару: токены сохраняются, кэши доступа сбрасываются,
    /// бренд публикуется. Смена владельца в токене поднимает <see cref="AccountSwitched"/>.
    /// </summary>
    public void AdoptTokens(AuthTokens tokens)
    {
        // The owner is captured before saving. The first sign-in, with no previous owner, never
        // raises AccountSwitched; a change from an owner to none does.
        string? ownerBefore = Garvora.Core.Session.SessionClaims.OwnerId(Tokens.Current?.IdToken);
        Tokens.Save(tokens);
        // Cached identity credentials and broker results belong to the previous pair and are
        // dropped on every adoption.
        _identityCreds.Invalidate();
        _broker.Clear(); // кэш владельца привязан к прежней сессии
        PublishBrand(tokens.ResolvedBrand());
        // Смена аккаунта по факту владельца в выписанном токене, а не по типу входа.
        string? ownerAfter = Garvora.Core.Session.SessionClaims.OwnerId(tokens.IdToken);
        if (ownerBefore is not null && ownerAfter != ownerBefore)
            AccountSwitched?.Invoke();
    }

    /// <summary>Сессия сменилась на другой аккаунт — сброс вычисленных состояний.</summary>
    public event Action? AccountSwitched;

    /// <summary>Сессия стёрта окончательным отказом refresh; аргумент — <see cref="CachePersonKey"/> прежней сессии.</summary>
    public event Action<string>? SessionRevoked;

    /// <summary>
    /// Ключ аккаунта кэша (<c>контур:домен:ownerId</c>).
    /// </summary>
    public string? CacheAccountKey => CacheKeys()?.AccountKey;

    /// <summary>
    /// <see cref="CacheAccountKey"/>, сцепленный с персоной (<c>…ownerId:sub</c>).
    /// </summary>
    public string? CachePersonKey => CacheKeys() is { } k ? $"{k.AccountKey}:{k.UserSub}" : null;

    /// <summary>
    /// Ключи текущей сессии кэша; refresh здесь не стартуется.
    /// </summary>
    private (string AccountKey, string UserSub)? CacheKeys()
    {
        AuthTokens? tokens = Tokens.Current ?? Tokens.Load();
        string? idToken = tokens?.IdToken;
        // Sub falls back to the QR mirror, and owner falls back to sub, so for a non-staff user
        // the owner part equals the user's own sub.
        string? rawSub = Jwt.Claim(idToken, "sub") ?? _qr?.Sub;
        string? owner = Garvora.Core.Session.SessionClaims.OwnerId(idToken) ?? rawSub;

        if (tokens is null || string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(rawSub))
            return null;
        BrandInfo brand = tokens.ResolvedBrand();
        // The prefix comes from the brand's circuit, not the token's tag. Example: brand circuit
        // YC, domain "d", owner "o", sub "s" give the account key "yc:d:o" and the person key
        // "yc:d:o:s".
        string circuit = brand.Circuit == BrandCircuit.Yc ? "yc" : "aws";
        return ($"{circuit}:{brand.Domain}:{owner}", rawSub);
    }

    /// <summary>
    /// Полная очистка сессии: токены, кэши доступа, хранилища YC и бренд.
    /// </summary>
    public void ClearSession()
    {
        Tokens.Clear();
        _identityCreds.Invalidate();
        _broker.Clear();
        _ycStorages.Clear();
        _sessionBrand.Clear();
        SessionCleared?.Invoke();
    }

    /// <summary>
    /// Сбрасывает кэш AWS-доступа (идентичность и брокер).
    /// </summary>
    internal void InvalidateCredentials()
    {
        _identityCreds.Invalidate();
        _broker.Clear();
    }

    public async Task<string?> CurrentIdTokenAsync(CancellationToken ct = default)
        => await IdTokenAsync(force: false, ct);

    public async Task<string?> CurrentAccessTokenAsync(CancellationToken ct = default)
        => (await EnsureFreshAsync(force: false, ct))?.AccessToken;

    public async Task<bool> RefreshClaimsAsync(CancellationToken ct = default)
        => await EnsureFreshAsync(force: true, ct) is not null;

    public async Task<string?> CurrentUserSubAsync(CancellationToken ct = default)
    {
        string? sub = Jwt.Claim(await ClaimsTokenAsync(ct), "sub");
        if (sub is not null) return sub;
        if (_qr is not null) return _qr.Sub;
        // Throws only when neither the token nor the QR mirror has a sub.
        throw GarvoraCoreException.NotAuthenticated();
    }

    /// <summary>Владелец сессии: выписанный в токен мастер-аккаунт либо сам пользователь.</summary>
    public async Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default)
    {
        string? owner = Jwt.Claim(await ClaimsTokenAsync(ct), "custom:ownerId");
        return !string.IsNullOrWhiteSpace(owner) ? owner : await CurrentUserSubAsync(ct);
    }

    public async Task<string?> CurrentRoleAsync(CancellationToken ct = default)
    {
        string? role = Jwt.Claim(await ClaimsTokenAsync(ct), "custom:role");
        return role is not null && !string.IsNullOrWhiteSpace(role) ? role : null;
    }

    /// <summary>
    /// Имя из токена; при отсутствии — почта до <c>@</c>.
    /// </summary>
    public async Task<string?> CurrentNameAsync(CancellationToken ct = default)
    {
        string? name = Jwt.Claim(await ClaimsTokenAsync(ct), "name");
        if (name is not null && !string.IsNullOrWhiteSpace(name)) return name;
        string? email = await CurrentEmailAsync(ct);
        int at = email?.IndexOf('@') ?? -1;
        return at > 0 ? email![..at] : null;
    }

    public async Task<string?> CurrentEmailAsync(CancellationToken ct = default)
    {
        // Почта из сохранённой QR-сессии.
        if (_qr is { Email.Length: > 0 } qr)
            return qr.Email;

        string? claimEmail = Jwt.Claim(await ClaimsTokenAsync(ct), "email");
        if (claimEmail is not null) return claimEmail;
        // Атрибуты пользователя спрашиваются у Cognito только на AWS-контуре.
        if (CurrentCircuit != BrandCircuit.Aws) return null;
        try
        {
            string? access = await CurrentAccessTokenAsync(ct);
            // Attributes are fetched with the access token from the pool recorded in the tokens.
            // Only Cognito and network errors become null; other errors propagate.
            return access is null ? null : (await _idp.For(Tokens.Load()?.UserPoolId).GetUserAttributesAsync(access, ct)).GetValueOrDefault("email");
        }
        catch (Exception e) when (e is CognitoApiException || AuthHttp.IsNetwork(e))
        {
            return null;
        }
    }

    /// <summary>
    /// Id-токен для чтения claims. Непросроченный токен отдаётся сразу; просроченный — после
    /// короткого ожидания refresh, иначе последний сохранённый.
    /// </summary>
    private async Task<string?> ClaimsTokenAsync(CancellationToken ct)
    {
        AuthTokens? stored = Tokens.Load();
        if (stored is null) return null;
        // A dormant session, one without a refresh token, or a token not yet expired by the
        // 120-second margin is returned as-is with no network call, even if already expired.
        if (stored.Dormant || stored.RefreshToken is null || !stored.IsExpired(Clock.NowSec, 120))
            return stored.IdToken;

        // Во время паузы или идущего обновления — сохранённый токен.
        if (RefreshPaused(stored.ResolvedCircuit()) || Interlocked.CompareExchange(ref _refreshesInFlight, 0, 0) > 0)
            return stored.IdToken;

        // После короткого ожидания берётся сохранённый токен, а обновление продолжается в фоне.
        Task<string?> refresh = IdTokenAsync(force: false, CancellationToken.None);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task winner = await Task.WhenAny(refresh, Task.Delay(ClaimsRefreshWait, wait.Token));
        // Stops the delay timer when the refresh finished first.
        wait.Cancel();
        if (winner != refresh)
        {
            // If the refresh is left running, its exception is observed here so it does not
            // surface as an unobserved task exception.
            _ = refresh.ContinueWith(
                t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            ct.ThrowIfCancellationRequested();
            return LastKnownIdToken;
        }

        try
        {
            string? fresh = await refresh;
            if (fresh is not null) return fresh;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
        }

        ct.ThrowIfCancellationRequested();
        return LastKnownIdToken;
    }

    private async Task<string?> IdTokenAsync(bool force, CancellationToken ct)
        => (await EnsureFreshAsync(force, ct))?.IdToken;

    /// <summary>
    /// (Sub сотрудника, владелец сессии), если сессия принадлежит сотруднику; на YC-контуре — <c>null</c>.
    /// </summary>
    private async Task<(string Sub, string OwnerId)?> StaffIdentityAsync(CancellationToken ct)
    {
        AuthTokens? tokens = Tokens.Load();
        if (tokens is null || tokens.ResolvedCircuit() == BrandCircuit.Yc)
            return null;
        string? token = await CurrentIdTokenAsync(ct);
        string? ownerId = Jwt.Claim(token, "custom:ownerId")?.Trim();
        string? sub = Jwt.Claim(token, "sub")?.Trim();
        // An owner equal to the sub means the user is the owner, not staff.
        if (string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(sub) || ownerId == sub)
            return null;
        return (sub, ownerId);
    }

    /// <summary>
    /// Тег <c>x-writer-owner</c> для подписанного S3-запроса на AWS-контуре.
    /// </summary>
    private async Task<string?> TagWriterOwnerAsync(string bucket, ResolvedS3Credentials creds, CancellationToken ct)
    {
        AuthTokens? tokens = Tokens.Load();
        if (tokens is null || tokens.ResolvedCircuit() == BrandCircuit.Yc)
            return null;
        // A NotAuthenticated error from the sub lookup is swallowed, and the header is built with
        // a null owner.
        string? owner = null;
        try
        {
            owner = await CurrentOwnerIdAsync(ct);
        }
        catch (GarvoraCoreException)
        {
        }

        bool credsStaff = await StaffIdentityAsync(ct) is not null;
        return WriterOwnerTag.HeaderValue(
            bucket, tokens.ResolvedBrand().OrdersBucket, owner, credsStaff, creds.Broker);
    }

    /// <summary>
    /// Личность писателя для подписанного запроса: каноническая учётная запись, роль и отображаемое имя.
    /// <c>null</c> — свежей сессии нет или контур YC.
    /// </summary>
    private async Task<WriterStamp?> StampWriterAsync(
        string bucket, string key, ResolvedS3Credentials creds, CancellationToken ct)
    {
        AuthTokens? tokens = Tokens.Load();
        if (tokens is null || tokens.ResolvedCircuit() == BrandCircuit.Yc)
            return null;
        string? token = await CurrentIdTokenAsync(ct);
        if (token is null)
            return null;
        string? rawSub = Jwt.Claim(token, "sub")?.Trim();
        string? userId = Jwt.Claim(token, "custom:userId")?.Trim();
        // The custom userId claim, when non-empty, takes precedence over the raw sub.
        string? canonical = userId is { Length: > 0 } ? userId : rawSub;
        bool credsStaff = await StaffIdentityAsync(ct) is not null;

        string? name = Jwt.Claim(token, "name");
        string? displayName = name is not null && !string.IsNullOrWhiteSpace(name)
            ? name
            : Jwt.Claim(token, "email");

        return WriterStampRules.Stamp(
            bucket,
            key,
            canonicalSub: canonical,
            rawSub: rawSub,
            name: displayName,
            role: credsStaff ? (Jwt.Claim(token, "custom:role") ?? "") : "owner",
            isStaff: credsStaff,
            brokerCredentials: creds.Broker);
    }

    /// <summary>
    /// Свежая пара. <c>null</c> — обновить нельзя (нет сессии, дормант, нет refresh-токена или отказ).
    /// </summary>
    private async Task<AuthTokens?> EnsureFreshAsync(bool force, CancellationToken ct)
    {
        AuthTokens? stored = Tokens.Load();
        if (stored is null) return null;

        // Дормант: online-вызовы не выполняются до разблокировки.
        if (stored.Dormant) return null;
        if (!force && !stored.IsExpired(Clock.NowSec, 120)) return stored;
        if (stored.RefreshToken is null) return null;

        return await RefreshAsync(stored, ct);
    }

    /// <summary>
    /// Обновление под семафором: после захвата токены перечитываются, и если их уже обновил
    /// другой поток — отдаётся свежая пара без траты refresh-токена. Контур выбирает ветку
    /// (AWS через Cognito, YC через клиент бренда).
    /// </summary>
    private async Task<AuthTokens?> RefreshAsync(AuthTokens original, CancellationToken ct)
    {
        BrandCircuit circuit = original.ResolvedCircuit();
        string? refreshToken = original.RefreshToken;
        if (refreshToken is null)
            return null;
        // Checked before touching the counter or the gate, so paused callers return at once.
        if (RefreshPaused(circuit))
            return null;

        Interlocked.Increment(ref _refreshesInFlight);
        AuthTokens? refreshed;
        try
        {
            // The in-flight counter is raised before waiting on the gate, so ClaimsTokenAsync also
            // sees callers that are queued and not yet refreshing. If WaitAsync is cancelled, the
            // gate was never taken, and only the outer finally runs.
            await _refreshGate.WaitAsync(ct);
            try
            {
                // Tokens are re-read under the gate. If the id token no longer matches the
                // caller's copy, another thread already refreshed, and that pair is returned
                // without spending the refresh token again.
                AuthTokens? current = Tokens.Reload();
                if (current is null || current.Dormant)
                    return null;
                if (current.IdToken != original.IdToken)
                    return current;
                // A pause may have been set by whichever thread held the gate while this one
                // waited, so it is checked again before calling out.
                if (RefreshPaused(circuit))
                    return null;

                // Both branches call the backend with CancellationToken.None, and the caller's
                // token is only checked at the end. A caller that gives up therefore never
                // abandons a call that may already have rotated the refresh token, and the new
                // pair is still persisted.
                refreshed = circuit == BrandCircuit.Yc
                    ? await RefreshOnYcAsync(original, refreshToken)
                    : await RefreshOnAwsAsync(original, refreshToken);
                // Only this circuit's network pause is lifted; the other circuit keeps its own.
                if (refreshed is not null)
                    _networkPause.TryRemove(circuit, out _);
            }
            finally
            {
                _refreshGate.Release();
            }
        }
        finally
        {
            Interlocked.Decrement(ref _refreshesInFlight);
        }

        ct.ThrowIfCancellationRequested();
        return refreshed;
    }

    private async Task<AuthTokens?> RefreshOnAwsAsync(AuthTokens original, string refreshToken)
    {
        try
        {
            AuthTokens fresh = await _idp.For(original.UserPoolId)
                .InitiateRefreshAsync(original.ClientId, refreshToken, CancellationToken.None);
            // The refresh response carries no circuit or domain labels, so they are copied from
            // the tokens being replaced.
            return Persist(fresh.KeepingSessionLabelsOf(original));
        }
        catch (CognitoApiException e)
        {
            // Only these codes wipe or freeze the session. Throttling pauses the AWS circuit for
            // 30000 ms, and any other code leaves the session untouched with no pause.
            switch (e.ErrorType)
            {
                case "NotAuthorizedException":
                case "UserNotFoundException":
                case "PasswordResetRequiredException":
                case "UserNotConfirmedException":
                    _log.Warn("auth", $"Обновление токена отвергнуто окончательно ({e.ErrorType})");
                    RevokeSession(original);
                    return null;
                case "TooManyRequestsException":
                case "LimitExceededException":
                    BackOff(BrandCircuit.Aws);
                    _log.Warn("auth", $"Обновление токена — троттлинг, пауза {BackoffMs} мс");
                    return null;
                default:
                    _log.Warn("auth", $"Временный отказ обновления ({e.ErrorType}) — сессия сохранена");
                    return null;
            }
        }
        catch (Exception e) when (AuthHttp.IsNetwork(e))
        {
            long pauseMs = NetworkBackOff(BrandCircuit.Aws);
            _log.Warn("auth", $"Нет сети при обновлении токена — сессия сохранена, повтор не раньше чем через {pauseMs} мс");
            return null;
        }
    }

    /// <summary>
    /// Обновление на YC-контуре. Если ответ мог потеряться после того, как запрос дошёл до сервера,
    /// запрос повторяется тем же refresh-токеном по <see cref="LostResponseRetryMs"/> в пределах
    /// <see cref="LostResponseBudgetMs"/>.
    /// </summary>
    private async Task<AuthTokens?> RefreshOnYcAsync(AuthTokens original, string refreshToken)
    {
        BrandInfo brand = original.ResolvedBrand();
        long started = Environment.TickCount64;
        bool maybeRotated = false;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                AuthTokens fresh = await _ycClients(brand).RefreshAsync(refreshToken, null, CancellationToken.None);
                return Persist(fresh);
            }
            catch (YcAuthException e)
            {
                switch (e.Code)
                {
                    case "invalid_token":
                    case "user_not_found":
                    case "user_disabled":
                        _log.Warn("auth", $"Обновление YC-токена отвергнуто окончательно ({e.Code})");
                        RevokeSession(original);
                        return null;
                    case "too_many_requests":
                        BackOff(BrandCircuit.Yc);
                        // YC throttling sets the same 30000 ms pause without logging.
                        return null;
                    default:
                        _log.Warn("auth", $"Временный отказ обновления YC ({e.Code}) — сессия сохранена");
                        return null;
                }
            }
            catch (Exception e) when (AuthHttp.IsNetwork(e))
            {
                // Once any attempt may have reached the server, the flag stays set for the rest of
                // the loop. The refresh token may already have been used, so the same token is
                // retried instead of being treated as lost.
                maybeRotated = maybeRotated || AuthHttp.MayHaveReachedServer(e);
                // Elapsed time comes from the monotonic tick count, not the skewed clock, so
                // server-time corrections don't stretch or shrink the budget.
                long elapsedMs = Environment.TickCount64 - started;
                // Retries stop when the attempt never reached the server, when all four delays are
                // used, or when the next delay would pass the budget. For example,
                // 1000+3000+6000+10000 = 20000 ms of waiting fits inside 45000 ms, so up to five
                // calls in total unless the calls themselves eat the budget.
                if (!maybeRotated
                    || attempt >= LostResponseRetryMs.Length
                    || elapsedMs + LostResponseRetryMs[attempt] > LostResponseBudgetMs)
                {
                    // After a possibly delivered request, no network pause is set (0 ms), so the
                    // next refresh is not held back by the pause band.
                    long pauseMs = maybeRotated ? 0 : NetworkBackOff(BrandCircuit.Yc);
                    _log.Warn("auth",
                        $"Нет сети при обновлении YC-токена — сессия сохранена (maybeRotated={maybeRotated}, пауза {pauseMs} мс)");
                    return null;
                }

                _log.Warn("auth",
                    $"YC refresh: ответ мог потеряться — повтор тем же токеном через {LostResponseRetryMs[attempt]} мс");
                // The delay is not cancellable, for the same reason the refresh call isn't.
                await _delay(TimeSpan.FromMilliseconds(LostResponseRetryMs[attempt]), CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Окончательный отказ refresh: сессия стирается, либо, если <see cref="RetainIdentityOnRevoke"/>
    /// разрешает, переходит в дормант с входом по PIN.
    /// </summary>
    private void RevokeSession(AuthTokens original)
    {
        bool retain;
        try
        {
            // A throwing callback counts as "do not retain", so the session is wiped.
            retain = RetainIdentityOnRevoke?.Invoke() ?? false;
        }
        catch (Exception e)
        {
            _log.Warn("auth", "проверка станции при отказе refresh", e);
            retain = false;
        }

        if (!retain)
        {
            _log.Warn("auth", "Сессия стёрта");
            // The person key is read before ClearSession, because it is derived from the tokens
            // that ClearSession wipes.
            string? personKey = CachePersonKey;
            ClearSession();
            if (personKey is not null)
                SessionRevoked?.Invoke(personKey);
            return;
        }

        _log.Warn("auth", "Refresh отвергнут — личность сохранена для режима кассы по PIN (OFF-17)");
        // Dormant keeps the id and access tokens but drops the refresh token. From then on
        // EnsureFreshAsync and IsSignedInAsync report no online access. Unlike ClearSession, the
        // published brand is left in place.
        Tokens.Save(original with { RefreshToken = null, Dormant = true });
        _identityCreds.Invalidate();
        _broker.Clear();
        _ycStorages.Clear();
        SessionDormant?.Invoke();
    }

    private AuthTokens Persist(AuthTokens refreshed)
    {
        Tokens.Save(refreshed);

        // Зеркало QR-сессии получает свежую пару, идентичность пользователя не трогается.
        if (_qr is { } session)
        {
            // If the refresh response has no refresh token, the mirror keeps the one it already
            // had.
            var mirrored = new QrSession
            {
                IdToken = refreshed.IdToken, AccessToken = refreshed.AccessToken, RefreshToken = refreshed.RefreshToken ?? session.RefreshToken,
                UserPoolId = session.UserPoolId, ClientId = session.ClientId, Email = session.Email, Sub = session.Sub,
                TargetPage = session.TargetPage, RestrictNavigation = session.RestrictNavigation, OrderStatusFilters = session.OrderStatusFilters,
            };
            _secrets.Write(QrSecretName, GarvoraJson.Serialize(mirrored));
            _qr = mirrored;
        }

        return refreshed;
    }

    /// <summary>
    /// Overwrites any earlier deadline with now plus 30000 ms on the skewed clock.
    /// </summary>
    private void BackOff(BrandCircuit circuit)
        => _nextAttemptAtMs[circuit] = Clock.NowMs + BackoffMs;

    /// <summary>
    /// Продлевает паузу при обрыве связи по полосе <see cref="NetworkPauseMs"/> и возвращает её длину.
    /// </summary>
    private long NetworkBackOff(BrandCircuit circuit)
    {
        // Failure count grows per circuit until the entry is removed by a network response or a
        // successful refresh. The first failure pauses 15000 ms; the second and every later one
        // pause 30000 ms.
        int failures = _networkPause.TryGetValue(circuit, out var paused) ? paused.Failures + 1 : 1;
        long pauseMs = NetworkPauseMs[Math.Min(failures, NetworkPauseMs.Length) - 1];
        _networkPause[circuit] = (Clock.NowMs + pauseMs, failures);
        return pauseMs;
    }

    /// <summary>
    /// Обновление контура на паузе (троттлинг или обрыв связи).
    /// </summary>
    private bool RefreshPaused(BrandCircuit circuit)
    {
        long now = Clock.NowMs;
        // A circuit never throttled reads a deadline of 0, which is never in the future. The
        // throttle deadline is separate from the network pause and is not lifted by
        // NetworkRestored.
        return now < _nextAttemptAtMs.GetValueOrDefault(circuit)
               || _networkPause.TryGetValue(circuit, out var paused) && now < paused.FreeAtMs;
    }

    /// <summary>
    /// Публикует бренд сессии; без токенов бренд сессии стирается.
    /// </summary>
    private void PublishBrand(BrandInfo brand)
    {
        if (Tokens.Current is null)
        {
            _sessionBrand.Clear();
            return;
        }

        _sessionBrand.Set(brand);
    }

    private QrSession? ReadQr()
        => GarvoraJson.TryDeserialize<QrSession>(_secrets.Read(QrSecretName), out var session) ? session : null;

    private static AuthTokens ToTokens(QrSession s, BrandCircuit? circuit = null, string? brandDomain = null)
        => new()
        {
            IdToken = s.IdToken,
            AccessToken = s.AccessToken,
            RefreshToken = s.RefreshToken,
            ClientId = s.ClientId,
            UserPoolId = s.UserPoolId,
            Circuit = circuit != null ? CircuitWire.Of(circuit.Value) : null,
            BrandDomain = brandDomain,
        };

    /// <summary>
    /// Восстанавливает стёртые метки контура и домена из последнего входа AWS-контура, если
    /// бренд этого входа совпадает с пулом пользователей токенов. <c>null</c> — лечить нечего.
    /// </summary>
    internal static AuthTokens? HealLostSessionLabels(AuthTokens tokens, StickyContour? sticky)
    {
        // Healing runs only when both labels are missing, the last sign-in was on the AWS circuit
        // with a known AWS brand, and that brand's user pool matches the tokens. Tokens with an
        // empty user pool accept the brand.
        if (tokens.Circuit is not null || tokens.BrandDomain is not null)
            return null;
        if (sticky is null || sticky.Circuit != BrandCircuit.Aws || string.IsNullOrWhiteSpace(sticky.BrandDomain))
            return null;
        BrandInfo? brand = Brands.ByDomain(sticky.BrandDomain);
        if (brand is null || brand.Circuit != BrandCircuit.Aws)
            return null;
        if (!string.IsNullOrWhiteSpace(tokens.UserPoolId) && brand.UserPoolId != tokens.UserPoolId)
            return null;
        return tokens with { Circuit = "aws", BrandDomain = sticky.BrandDomain };
    }

    /// <summary>
    /// Сколько чтение claims ждёт идущий refresh, прежде чем отдать сохранённый токен.
    /// </summary>
    internal static readonly TimeSpan ClaimsRefreshWait = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Общий бюджет повторов YC refresh после возможно потерянного ответа, мс.
    /// </summary>
    private const long LostResponseBudgetMs = 45000;

    /// <summary>
    /// Паузы перед повтором тем же refresh-токеном после возможно потерянного ответа, мс.
    /// </summary>
    private static readonly int[] LostResponseRetryMs = new[] { 1000, 3000, 6000, 10000 };
}
