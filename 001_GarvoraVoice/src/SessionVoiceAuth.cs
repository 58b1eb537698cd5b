using Garvora.Auth.Session;

namespace Garvora.Voice;

/// <summary>
/// Voice's <see cref="IVoiceAuth"/>, over the phone's <see cref="SessionManager"/> (which owns the
/// stored session and API base): the API base it gives, and an id token for the request, and <c>null</c>
/// when the user isn't signed in (the call then says so). All shared code is in Garvora.Auth;
/// Voice only uses it.
/// </summary>
public sealed class SessionVoiceAuth : IVoiceAuth
{
    private readonly SessionManager _sessions;

    public SessionVoiceAuth(SessionManager sessions)
    {
        _sessions = sessions;
    }

    /// <summary>
    /// The API base is read from the current brand on every call, not cached here, so a brand
    /// change applies to the next request.
    /// </summary>
    public async Task<string> ApiBaseAsync(CancellationToken ct = default)
    {
        var brand = await _sessions.BrandAsync(ct).ConfigureAwait(false);
        return brand.ApiBase;
    }

    /// <summary>
    /// Null means no signed-in user. The repository treats null and empty alike and throws
    /// NotSignedIn.
    /// </summary>
    public Task<string?> IdTokenAsync(CancellationToken ct = default)
        => _sessions.CurrentIdTokenAsync(ct);
}
