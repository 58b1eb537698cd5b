using Garvora.Auth.Session;

namespace Garvora.Auth.Orders;

/// <summary>
/// Мост читателя списка заказов к сессии: <c>dataBucket</c> и адрес облака — из бренда
/// сессии; <c>ownerId</c> — владелец; <c>sub</c> — учётка вошедшего.
/// </summary>
public sealed class SessionOrdersListAuth : IOrdersListAuth
{
    /// <summary>
    /// Every member reads the session anew on each call, so token, owner, sub and brand follow the
    /// current session. The brand is awaited separately for the API base, the origin and the data
    /// bucket.
    /// </summary>
    private readonly SessionManager _sessions;

    /// <param name="sessions">Сессия (<c>Session/SessionManager.cs</c>).</param>
    public SessionOrdersListAuth(SessionManager sessions) => _sessions = sessions;

    /// <summary>Адрес облака — API-адрес бренда сессии.</summary>
    public async Task<string> ApiBaseAsync(CancellationToken ct = default) =>
        (await _sessions.BrandAsync(ct).ConfigureAwait(false)).ApiBase;

    /// <summary>Адрес веб-панели бренда сессии.</summary>
    public async Task<string?> OriginAsync(CancellationToken ct = default) =>
        (await _sessions.BrandAsync(ct).ConfigureAwait(false)).AdminWebBase;

    /// <summary>Действующий id-токен сессии.</summary>
    public Task<string?> IdTokenAsync(CancellationToken ct = default) =>
        _sessions.CurrentIdTokenAsync(ct);

    /// <summary>Идентификатор владельца.</summary>
    public Task<string?> OwnerIdAsync(CancellationToken ct = default) =>
        _sessions.CurrentOwnerIdAsync(ct);

    /// <summary>Стабильный <c>sub</c> активной учётки.</summary>
    public Task<string?> UserSubAsync(CancellationToken ct = default) =>
        _sessions.CurrentUserSubAsync(ct);

    /// <summary>Бакет данных бренда сессии.</summary>
    public async Task<string> DataBucketAsync(CancellationToken ct = default) =>
        (await _sessions.BrandAsync(ct).ConfigureAwait(false)).DataBucket;
}
