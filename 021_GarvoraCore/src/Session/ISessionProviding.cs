/*
 * Async queries about the signed-in user: a sign-in flag plus subject, ID token, owner id, role,
 * name and email, each returned as a nullable string, while Brand is a synchronous property and
 * every async call takes an optional cancellation token.
 */
using Garvora.Core.Config;

namespace Garvora.Core.Session;

public interface ISessionProviding
{
    Task<bool> IsSignedInAsync(CancellationToken ct = default);
    Task<string?> CurrentUserSubAsync(CancellationToken ct = default);
    Task<string?> CurrentIdTokenAsync(CancellationToken ct = default);
    Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default);
    Task<string?> CurrentRoleAsync(CancellationToken ct = default);
    Task<string?> CurrentNameAsync(CancellationToken ct = default);
    Task<string?> CurrentEmailAsync(CancellationToken ct = default);
    BrandInfo Brand { get; }
}
