/*
 * Persists one offline grant string and JWKS text; only the grant can be cleared.
 */
namespace Garvora.Sync;

public interface IOfflineGrantStore
{
    string? LoadGrant();
    void SaveGrant(string json);
    void ClearGrant();
    string? LoadJwks();
    void SaveJwks(string jwks);
}
