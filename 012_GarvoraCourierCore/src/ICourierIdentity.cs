/*
 * Exposes the courier's sub, email and owner id asynchronously, a display-name lookup with a
 * fallback string, two boolean flags, and sign-out.
 */
namespace Garvora.Courier.Core;

public interface ICourierIdentity
{
    Task<string> CurrentSubAsync(CancellationToken ct = default);

    Task<string> CurrentEmailAsync(CancellationToken ct = default);

    Task<string> CurrentOwnerIdAsync(CancellationToken ct = default);

    Task<string> DisplayNameAsync(string sub, string fallback, CancellationToken ct = default);

    bool ContourYc { get; }

    bool CloudWsEnabled { get; }

    Task SignOutAsync(CancellationToken ct = default);
}
