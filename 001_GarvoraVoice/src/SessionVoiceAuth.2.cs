/*
 * Adapts a SessionManager to IVoiceAuth. Both members forward to the session, so the voice code
 * reads the base address and the ID token fresh on every call.
 */
namespace Garvora.Voice;

using Garvora.Auth.Session;
using Garvora.Core.Backend;

/// <summary>
/// Мост голоса к существующей сессии Garvora.
/// </summary>
public sealed class SessionVoiceAuth : IVoiceAuth
{
    private SessionManager _sessions;

    public SessionVoiceAuth(SessionManager sessions) => _sessions = sessions;

    public async Task<string> ApiBaseAsync(CancellationToken ct = default)
        => (await _sessions.BrandAsync(ct).ConfigureAwait(false)).ApiBase;

    public Task<string?> IdTokenAsync(CancellationToken ct = default)
        => _sessions.CurrentIdTokenAsync(ct);
}
