/*
 * Adapts the session manager to the orders-list interface. The API base, Origin and data bucket
 * come from the current brand, each with its own BrandAsync await, and the token, owner id and
 * user sub come straight from the session.
 */
using Garvora.Auth.Session;

namespace Garvora.Auth.Orders;

/// <summary>Данные сессии для ручки списка заказов из <see cref="SessionManager"/>.</summary>
public sealed class SessionOrdersListAuth : IOrdersListAuth
{
  private readonly SessionManager _sessions;

  public SessionOrdersListAuth(SessionManager sessions)
  {
    _sessions = sessions;
  }

  public async Task<string> ApiBaseAsync(CancellationToken ct = default) =>
    (await _sessions.BrandAsync(ct).ConfigureAwait(false)).ApiBase;

  /// <summary>
  /// The admin web base becomes the Origin header; the caller trims a trailing slash first.
  /// </summary>
  public async Task<string> OriginAsync(CancellationToken ct = default) =>
    (await _sessions.BrandAsync(ct).ConfigureAwait(false)).AdminWebBase;

  public Task<string?> IdTokenAsync(CancellationToken ct = default) => _sessions.CurrentIdTokenAsync(ct);

  /// <summary>
  /// When this equals UserSubAsync the caller treats the user as the owner, who may fall back to a
  /// direct read.
  /// </summary>
  public Task<string> OwnerIdAsync(CancellationToken ct = default) => _sessions.CurrentOwnerIdAsync(ct);

  public Task<string> UserSubAsync(CancellationToken ct = default) => _sessions.CurrentUserSubAsync(ct);

  public async Task<string> DataBucketAsync(CancellationToken ct = default) =>
    (await _sessions.BrandAsync(ct).ConfigureAwait(false)).DataBucket;
}
