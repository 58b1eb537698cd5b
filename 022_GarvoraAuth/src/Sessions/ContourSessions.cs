using System.Collections.Concurrent;
using System.Linq;
using Garvora.Auth.Aws;
using Garvora.Auth.Contour;
using Garvora.Auth.Net;
using Garvora.Auth.Session;
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Json;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Auth.Sessions;

/// <summary>
/// Контуры входа, сессии которых живут одновременно: главный вход и добавленные.
/// У каждого добавленного — свой слот в хранилище секретов
/// (<see cref="Contours.SlotSecretName"/>). Ключ «персоны» — ПОДТВЕРЖДЁННЫЙ e-mail
/// ящика: вход ТОГО САМОГО e-mail кладёт сессию в слот контура,
/// другого — отказ, молча второй аккаунт не держим.
/// </summary>
public sealed partial class ContourSessions
{
    public const long NetworkPauseMs = 15_000;

    public const long ThrottlePauseMs = 60_000;

    private readonly TokenStore _main;
    private readonly Func<bool, CancellationToken, Task<string>> _mainIdToken;
    private readonly Action<AuthTokens> _adoptMain;
    private readonly ISecretStore _secrets;
    private readonly IContourAuthPort _port;
    /// <summary>
    /// Добавлять ли контур этого бренда.
    /// </summary>
    private readonly Func<string, bool> _allowContour;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by contour with ordinal comparison. Values are deadlines in _nowMs milliseconds.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _pausedUntil = new(StringComparer.Ordinal);
    private readonly ICoreLog _log;
    private readonly Func<long> _nowMs;

    /// <param name="main">хранилище токенов ГЛАВНОЙ сессии.</param>
    /// <param name="mainIdToken">id-токен главной сессии по её пути; true — сперва обновить.</param>
    /// <param name="adoptMain">сделать пришедший контуру набор главным.</param>
    /// <param name="secrets">свой слот на контур, ключ — <see cref="Contours.SlotSecretName"/>.</param>
    /// <param name="port">облачный порт входа.</param>
    /// <param name="log">журнал событий; подсистема «auth».</param>
    /// <param name="nowMs">монотонные миллисекунды для пауз; тест впрыскивает часы.</param>
    public ContourSessions(
        TokenStore main,
        Func<bool, CancellationToken, Task<string>> mainIdToken,
        Action<AuthTokens> adoptMain,
        ISecretStore secrets,
        IContourAuthPort port,
        Func<string, bool>? allowContour = null,
        ICoreLog? log = null,
        Func<long>? nowMs = null)
    {
        _main = main;
        _mainIdToken = mainIdToken;
        _adoptMain = adoptMain;
        _secrets = secrets;
        _port = port;
        _allowContour = allowContour ?? (_ => true);
        _log = log ?? NullCoreLog.Instance;
        // TickCount64 counts milliseconds since boot, so pauses are not shifted by wall-clock
        // changes.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// Собрать экземпляр для приложения и ПОДПИСАТЬ его на сброс слотов по «сессия ушла».
    /// </summary>
    public static ContourSessions For(
        SessionManager sessions, ISecretStore secrets, IContourAuthPort port,
        Func<string, bool>? allowContour = null, ICoreLog? log = null)
    {
        var cs = new ContourSessions(
            sessions.Tokens,
            async (force, ct) =>
            {
                // When forced, claims are refreshed first, so the token read afterwards is the
                // updated one.
                if (force)
                {
                    await sessions.RefreshClaimsAsync(ct).ConfigureAwait(false);
                }
                return await sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
            },
            sessions.AdoptTokens,
            secrets,
            port,
            allowContour,
            log);
        // Once the main session is cleared, all added slots are wiped, so added sessions never
        // outlive it. The handler keeps this instance alive as long as the SessionManager.
        sessions.SessionCleared += cs.ClearSlots;
        return cs;
    }

    /// <summary>Контур главной сессии; null — на устройстве её нет.</summary>
    public string? MainContour()
    {
        var main = _main.Load();
        return main is null ? null : Contours.OfTokens(main);
    }

    /// <summary>
    /// Активные сессии всех КОНТУРОВ: главный — первым, затем добавленные,
    /// чьи слоты принадлежат той же подтверждённой персоне
    /// (порядок контуров — <see cref="Contours.All"/>).
    /// </summary>
    public IReadOnlyList<ContourSession> Sessions()
    {
        // With no main session, every slot is erased: added sessions are only kept alongside a
        // main one.
        var main = _main.Load();
        if (main is null)
        {
            ClearSlots();
            return Array.Empty<ContourSession>();
        }

        var mainContour = Contours.OfTokens(main);
        var result = new List<ContourSession> { PersonaEmail.SessionOf(mainContour, main, primary: true) };
        foreach (var contour in Contours.All())
        {
            // The main contour's own slot is not read here.
            if (contour == mainContour)
            {
                continue;
            }
            // ValidSlot erases slots that belong to another persona or to the main contour, so
            // listing sessions can delete stored slots.
            var between = ValidSlot(contour, main);
            if (between is not null)
            {
                result.Add(PersonaEmail.SessionOf(contour, between, primary: false));
            }
        }
        return result;
    }

    /// <summary>
    /// Goes through Sessions(), so it loads every slot and can erase invalid ones as a side effect.
    /// </summary>
    public ContourSession? Session(string contour) =>
        Sessions().FirstOrDefault(s => s.Contour == contour);

    /// <summary>
    /// id-токен контура: главный — путём главной сессии, добавленный —
    /// из слота, а истёкший или по требованию — обновлением слота.
    /// </summary>
    public async Task<string?> IdTokenAsync(string contour, bool forceRefresh = false, CancellationToken ct = default)
    {
        var main = _main.Load();
        if (main is null)
        {
            return null;
        }
        // The main contour's token always comes through the main session path, never from a slot.
        if (contour == Contours.OfTokens(main))
        {
            return await _mainIdToken(forceRefresh, ct).ConfigureAwait(false);
        }
        var between = ValidSlot(contour, main);
        if (between is null)
        {
            return null;
        }
        // A cached token is returned unless a refresh is forced or IsExpired reports it expired at
        // the current Unix second with a margin of 120.
        if (!forceRefresh && !between.IsExpired(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 120))
        {
            return between.IdToken;
        }
        // A failed slot refresh gives null rather than an exception.
        return (await RefreshSlotAsync(contour, between, ct).ConfigureAwait(false))?.IdToken;
    }

    /// <summary>id-токен контура по бренду.</summary>
    public Task<string?> IdTokenForAsync(Core.Config.BrandInfo brand, bool forceRefresh = false, CancellationToken ct = default) =>
        IdTokenAsync(Contours.Of(brand), forceRefresh, ct);

    /// <summary>
    /// Войти ДОПОЛНИТЕЛЬНЫМ контуром новым входом (паролем или перенесёнными
    /// токенами) — main-сессия НЕ ТРОГАЕТСЯ. Свежий вход подменяет слот,
    /// прежний refresh слота отзывается.
    /// </summary>
    public async Task<AdditionalResult> SignInAdditionalAsync(string contour, AdditionalCredential credential, CancellationToken ct = default)
    {
        var main = _main.Load();
        if (main is null)
        {
            return new AdditionalResult.NoMainSession();
        }
        // The main contour cannot also be held as an added session.
        if (contour == Contours.OfTokens(main))
        {
            return new AdditionalResult.AlreadyMain();
        }
        var representative = Contours.Representative(contour);
        if (representative is null)
        {
            return new AdditionalResult.Error("unknown_contour");
        }
        // Added contours need a verified e-mail on the main session, because that address is the
        // persona key.
        var person = PersonaEmail.VerifiedOf(main.IdToken);
        if (person is null)
        {
            return new AdditionalResult.OtherPerson(PersonaMismatch.MainUnverified);
        }
        // Ящик, который ПРОВЕРЯЕТ вход: с экрана — введённый, с перенесённых
        // токенов — из их id-токена; чужой отвергается ТУТ, без обращения в облако.
        var verifying = credential switch
        {
            AdditionalCredential.Password p => p.Email,
            AdditionalCredential.Tokens t => Jwt.Claim(t.Value.IdToken, "email"),
            _ => null
        };
        // A missing or unusable address yields "no_email" before any cloud call.
        var normalized = PersonaEmail.Normalize(verifying);
        if (normalized is null)
        {
            return new AdditionalResult.Error("no_email");
        }
        if (normalized != person)
        {
            return new AdditionalResult.OtherPerson(PersonaMismatch.EmailMismatch);
        }
        // Checked after the persona checks, so a different person is reported as OtherPerson even
        // for a disallowed contour.
        if (!_allowContour(contour))
        {
            return new AdditionalResult.NotAllowed();
        }
        AuthTokens fresh;
        switch (credential)
        {
            case AdditionalCredential.Password password:
                try
                {
                    // The e-mail is trimmed for the cloud call. The persona match above used
                    // PersonaEmail.Normalize separately.
                    fresh = await _port.PasswordAsync(representative, password.Email.Trim(), password.Secret, ct).ConfigureAwait(false);
                    break;
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    var outcome = OutcomeOf(e);
                    _log.Info("auth", $"доп. контур {contour}: вход паролем не принят ({AuthGateway.Describe(e)})");
                    return outcome;
                }
            case AdditionalCredential.Tokens tokens:
                // Transferred tokens are not checked by the cloud here. The contour and persona
                // checks below are what reject them.
                fresh = tokens.Value;
                break;
            default:
                return new AdditionalResult.Error("credential");
        }
        // The stored copy is tagged with the representative and forced active. The next checks
        // read this tagged copy.
        var tagged = fresh.Tagged(representative) with { Dormant = false };
        if (Contours.OfTokens(tagged) != contour)
        {
            // Группа обязана быть именно её — подменный состав контура не оставляем.
            await RevokeQuietlyAsync(tagged).ConfigureAwait(false);
            return new AdditionalResult.Error("contour_mismatch");
        }
        // The issued id token must itself carry a verified e-mail. Matching the entered address is
        // not enough, and tokens already issued are revoked on refusal.
        if (!PersonaEmail.IsVerified(tagged.IdToken))
        {
            await RevokeQuietlyAsync(tagged).ConfigureAwait(false);
            return new AdditionalResult.OtherPerson(PersonaMismatch.EmailUnverified);
        }
        if (PersonaEmail.VerifiedOf(tagged.IdToken) != person)
        {
            await RevokeQuietlyAsync(tagged).ConfigureAwait(false);
            return new AdditionalResult.OtherPerson(PersonaMismatch.EmailMismatch);
        }
        // Главная сессия могла смениться, пока шёл вход: слот кладём, лишь если
        // она всё ещё той же персоны и другого контура.
        var reloaded = _main.Reload();
        if (reloaded is null || PersonaEmail.VerifiedOf(reloaded.IdToken) != person || Contours.OfTokens(reloaded) == contour)
        {
            await RevokeQuietlyAsync(tagged).ConfigureAwait(false);
            return new AdditionalResult.NoMainSession();
        }
        // Read the old slot before overwriting it. It is revoked only when its refresh token
        // differs, so sending the same transferred tokens again does not revoke the session just
        // saved.
        var between = LoadSlot(contour);
        // Save before revoking, so the new session is kept even if revocation of the old one
        // fails.
        SaveSlot(contour, tagged);
        if (between is not null && between.RefreshToken != tagged.RefreshToken)
        {
            await RevokeQuietlyAsync(between).ConfigureAwait(false);
        }
        // A fresh accepted sign-in lifts any pause recorded for this contour.
        _pausedUntil.TryRemove(contour, out _);
        _log.Info("auth", $"доп. контур {contour}: сессия принята");
        return new AdditionalResult.Accepted(PersonaEmail.SessionOf(contour, tagged, primary: false));
    }

    /// <summary>
    /// Выйти ИЗ ДОБАВЛЕННОГО контура: отзыв и забывание на ЭТОМ устройстве,
    /// главная сессия не тронута.
    /// </summary>
    public async Task<bool> SignOutAsync(string contour, CancellationToken ct = default)
    {
        // The main session cannot be signed out here. With no main session, MainContour() is null
        // and the slot is still cleared.
        if (MainContour() == contour)
        {
            return false;
        }
        var between = LoadSlot(contour);
        // The slot is forgotten before revocation, so it is gone from the device whatever the
        // revoke outcome. Returns true only if a slot existed.
        ClearSlot(contour);
        if (between is not null)
        {
            await RevokeQuietlyAsync(between).ConfigureAwait(false);
        }
        return between is not null;
    }

    /// <summary>
    /// Выйти из ВСЕХ добавленных контуров.
    /// </summary>
    public async Task SignOutAdditionalAsync(CancellationToken ct = default)
    {
        foreach (var contour in Contours.All())
        {
            if (LoadSlot(contour) is not null)
            {
                await SignOutAsync(contour, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Сделать добавленный контур ГЛАВНЫМ: слот стирается, прежняя главная
    /// сессия отзывается.
    /// </summary>
    public async Task<bool> PromoteAsync(string contour, CancellationToken ct = default)
    {
        var main = _main.Load();
        // Only a slot that passes ValidSlot for the current main session can be promoted.
        var other = main is null ? null : ValidSlot(contour, main);
        if (main is null || other is null)
        {
            return false;
        }
        // Clear the slot before adopting it, so the new main is not also held as an added session.
        // The old main is revoked last and is not kept as a slot.
        ClearSlot(contour);
        _adoptMain(other);
        await RevokeQuietlyAsync(main).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Стереть слоты всех контуров.
    /// </summary>
    public void ClearSlots()
    {
        foreach (var contour in Contours.All())
        {
            ClearSlot(contour);
        }
    }

    /// <summary>
    /// Сырой слот контура — строго под его КЛЮЧОМ: не сходящийся с ключом
    /// слот — без слота.
    /// </summary>
    internal AuthTokens? LoadSlot(string contour)
    {
        // Unreadable JSON, null, or tokens whose contour differs from the key all read as no slot.
        // The stored value is not deleted here.
        if (!GarvoraJson.TryDeserialize<AuthTokens>(_secrets.Read(Contours.SlotSecretName(contour)), out var tokens)
            || tokens is null
            || Contours.OfTokens(tokens) != contour)
        {
            return null;
        }
        return tokens;
    }

    private void SaveSlot(string contour, AuthTokens tokens) =>
        _secrets.Write(Contours.SlotSecretName(contour), GarvoraJson.Serialize(tokens));

    private void ClearSlot(string contour) =>
        _secrets.Delete(Contours.SlotSecretName(contour));

    /// <summary>
    /// Слот, пригодный при данной главной сессии: слот главного контура или
    /// другой персоны стирается.
    /// </summary>
    private AuthTokens? ValidSlot(string contour, AuthTokens main)
    {
        var between = LoadSlot(contour);
        if (between is null)
        {
            return null;
        }
        var person = PersonaEmail.VerifiedOf(main.IdToken);
        // A slot is erased when it sits under the main contour, when the main e-mail is
        // unverified, or when its verified e-mail differs from the main one.
        if (contour == Contours.OfTokens(main) || person is null || PersonaEmail.VerifiedOf(between.IdToken) != person)
        {
            _log.Info("auth", $"доп. контур {contour}: слот другой персоны или главного контура — стёрт");
            ClearSlot(contour);
            return null;
        }
        return between;
    }

    /// <summary>
    /// True only for the listed codes. Network and all other errors give false.
    /// </summary>
    private static bool IsTerminal(Exception e) => e switch
    {
        CognitoApiException cognito => cognito.ErrorType
            is "NotAuthorizedException"
            or "UserNotFoundException"
            or "PasswordResetRequiredException"
            or "UserNotConfirmedException",
        YcAuthException yc => yc.Code is "invalid_token" or "user_not_found" or "user_disabled",
        _ => false
    };

    /// <summary>Отказ ВХОДА → итог для клиента.</summary>
    internal static AdditionalResult OutcomeOf(Exception e) => e switch
    {
        CognitoChallengeException challenge => new AdditionalResult.NeedsSignIn(
            challenge.ChallengeName == "NEW_PASSWORD_REQUIRED"
                ? NeedsSignInReason.NewPasswordRequired
                : NeedsSignInReason.MfaRequired),
        CognitoApiException cognito => cognito.ErrorType switch
        {
            "UserNotFoundException" => new AdditionalResult.NoAccount(),
            "NotAuthorizedException" => new AdditionalResult.NeedsSignIn(
                cognito.Message.Contains("disabled", StringComparison.OrdinalIgnoreCase) ? NeedsSignInReason.Disabled : NeedsSignInReason.WrongPassword),
            "PasswordResetRequiredException" => new AdditionalResult.NeedsSignIn(NeedsSignInReason.PasswordResetRequired),
            "UserNotConfirmedException" => new AdditionalResult.NeedsSignIn(NeedsSignInReason.NotConfirmed),
            "TooManyRequestsException" or "LimitExceededException" => new AdditionalResult.NeedsSignIn(NeedsSignInReason.RateLimited),
            _ => new AdditionalResult.Error(cognito.ErrorType)
        },
        YcAuthException yc => yc.Code switch
        {
            "user_not_found" or "no_account" => new AdditionalResult.NoAccount(),
            "invalid_credentials" => new AdditionalResult.NeedsSignIn(NeedsSignInReason.WrongPassword),
            "user_disabled" => new AdditionalResult.NeedsSignIn(NeedsSignInReason.Disabled),
            "too_many_requests" => new AdditionalResult.NeedsSignIn(NeedsSignInReason.RateLimited),
            "totp_required" or "mfa_required" => new AdditionalResult.NeedsSignIn(NeedsSignInReason.MfaRequired),
            "user_not_confirmed" or "email_not_confirmed" => new AdditionalResult.NeedsSignIn(NeedsSignInReason.NotConfirmed),
            _ => new AdditionalResult.Error(yc.Code)
        },
        _ => AuthHttp.IsNetwork(e)
            ? new AdditionalResult.Error("network")
            : new AdditionalResult.Error(e.GetType().Name)
    };

    private async Task RevokeQuietlyAsync(AuthTokens tokens)
    {
        try
        {
            // Revocation ignores the caller's token and runs even after the caller cancels. Other
            // failures are logged and swallowed, but an OperationCanceledException still
            // propagates.
            await _port.RevokeAsync(tokens, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Info("auth", $"отзыв refresh не прошёл ({AuthGateway.Describe(e)}) — токены забыты на устройстве");
        }
    }
}
