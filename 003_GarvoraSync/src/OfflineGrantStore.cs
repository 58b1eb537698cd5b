/*
 * Two implementations of one grant-store interface keep an offline grant and a JWKS document as
 * strings. One holds them in fields guarded by a single lock. The other writes them through a
 * secret store under a base name and under that name plus ".jwks". It turns I/O, access,
 * invalid-operation and cryptographic failures into null or a silent no-op.
 */
using Garvora.Core.Platform;

namespace Garvora.Sync;

/// <summary>In-memory grant store (process-lifetime only).</summary>
public sealed class InMemoryOfflineGrantStore : IOfflineGrantStore
{
    /// <summary>
    /// One lock guards both fields, so no read or write of either value runs while another holds
    /// it.
    /// </summary>
    private readonly object _lock = new();
    private string? _grant;
    private string? _jwks;
    public string? LoadGrant() { lock (_lock) { return _grant; } }
    public void SaveGrant(string json) { lock (_lock) { _grant = json; } }
    public void ClearGrant() { lock (_lock) { _grant = null; } }
    public string? LoadJwks() { lock (_lock) { return _jwks; } }
    public void SaveJwks(string jwks) { lock (_lock) { _jwks = jwks; } }
}

/// <summary>
/// Store backed by an <see cref="ISecretStore"/>. Grant under
/// the primary key; pinned JWKS under a sibling <c>.jwks</c> key.
/// </summary>
public sealed class SecretOfflineGrantStore : IOfflineGrantStore
{
    private readonly ISecretStore _store;
    private readonly string _name;
    public SecretOfflineGrantStore(ISecretStore secrets, string name = "offline-grant")
    { _store = secrets; _name = name; }

    /// <summary>
    /// With the default name, the JWKS key is "offline-grant.jwks".
    /// </summary>
    private string JwksName => _name + ".jwks";

    public string? LoadGrant() => Safe(() => _store.Read(_name));
    public void SaveGrant(string json) => Safe(() => _store.Write(_name, json));
    public void ClearGrant() => Safe(() => _store.Delete(_name));
    public string? LoadJwks() => Safe(() => _store.Read(JwksName));
    public void SaveJwks(string jwks) => Safe(() => _store.Write(JwksName, jwks));

    /// <summary>
    /// Only these four exception types are absorbed; any other propagates, and a failed read looks
    /// to the caller like a null Read result.
    /// </summary>
    private static string? Safe(System.Func<string?> f)
    {
        try { return f(); }
        catch (System.IO.IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
        catch (System.InvalidOperationException) { return null; }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
    /// <summary>
    /// Wraps a void write or delete as a null-returning function, so it gets the same handling and
    /// a failure is silently dropped.
    /// </summary>
    private static void Safe(System.Action f) => Safe(() => { f(); return null; });
}
