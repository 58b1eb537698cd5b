/*
 * Adapts a profile's session to ITsdAuth. The API base comes from the session's brand, and each
 * token or owner-id call asks the session afresh, turning any exception into null.
 */
using System.Threading.Tasks;
using Garvora.Core.Session;

namespace Garvora.Tsd;

/// <summary>The Warehouses-slice auth deps mapped onto a profile's session (fresh token per call).</summary>
public sealed class SessionTsdAuth(ISessionProviding sessions) : ITsdAuth
{
    public ValueTask<string> ApiBaseAsync() => new(sessions.Brand.ApiBase);

    public async ValueTask<string?> IdTokenAsync()
    {
        try { return await sessions.CurrentIdTokenAsync().ConfigureAwait(false); } catch { return null; }
    }

    public async ValueTask<string?> OwnerIdAsync()
    {
        try
        {
            // A signed-out profile gives null before any owner id is requested.
            if (!await sessions.IsSignedInAsync().ConfigureAwait(false)) return null;
            var o = await sessions.CurrentOwnerIdAsync().ConfigureAwait(false);
            return string.IsNullOrEmpty(o) ? null : o;
        }
        catch { return null; }
    }
}
