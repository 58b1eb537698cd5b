/*
 * Adapts the session provider to IReceiptAuth: the API base and brand domain are read from the
 * current brand on each call, and the ID token is fetched from the session.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Garvora.Core.Session;

namespace Garvora.Sync;

public sealed class SessionReceiptAuth : IReceiptAuth
{
    private readonly ISessionProviding _sessions;

    public SessionReceiptAuth(ISessionProviding sessions) => _sessions = sessions;

    public ValueTask<string?> ApiBaseAsync()
        => ValueTask.FromResult<string?>(_sessions.Brand.ApiBase);

    public ValueTask<string?> BrandDomainAsync()
        => ValueTask.FromResult<string?>(_sessions.Brand.Domain);

    public async ValueTask<string?> IdTokenAsync()
    {
        // Any exception from the session provider becomes a null token and is not thrown to the
        // receipt caller.
        try { return await _sessions.CurrentIdTokenAsync().ConfigureAwait(false); }
        catch { return null; }
    }
}
