/*
 * Extends the session queries with QR-session storage: asynchronously read the current QR session,
 * which may be null, restore saved state, save a given session, or clear it.
 */
using Garvora.Core.Models;

namespace Garvora.Core.Session;

public interface IQrSessionManaging : ISessionProviding
{
    Task<QrSession?> CurrentQrSessionAsync(CancellationToken ct = default);
    Task RestoreAsync(CancellationToken ct = default);
    Task SaveQrSessionAsync(QrSession session, CancellationToken ct = default);
    Task ClearQrSessionAsync(CancellationToken ct = default);
}
