/*
 * Keeps the session as one JSON entry in the platform secret store and mirrors it in memory. Load
 * parses that entry, Save writes it and Clear deletes it, each then updating the cached value
 * under the lock; Save and Clear also raise Changed.
 */
using Garvora.Core.Json;
using Garvora.Core.Platform;

namespace Garvora.Auth.Tokens;

/// <summary>
/// Persists the session in the platform secret store.
/// One entry holds the whole <see cref="AuthTokens"/> blob as JSON.
/// </summary>
public sealed class TokenStore
{
    public const string SecretName = "auth.tokens";

    readonly ISecretStore _secrets;
    AuthTokens? _current;
    readonly object _lock = new();

    public TokenStore(ISecretStore secrets)
    {
        _secrets = secrets;
    }

    public AuthTokens? Current
    {
        get { lock (_lock) return _current; }
    }

    public event Action<AuthTokens?>? Changed;

    public AuthTokens? Load()
    {
        var raw = _secrets.Read(SecretName);
        AuthTokens? t = null;
        if (!string.IsNullOrEmpty(raw))
        {
            try
            {
                t = GarvoraJson.Deserialize<AuthTokens>(raw);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
            {
                // An unreadable entry yields no session instead of an exception, so Current
                // becomes null as if signed out.
                t = null;
            }
        }
        lock (_lock) _current = t;
        return t;
    }

    /// <summary>
    /// Writes unconditionally — last writer wins.
    /// </summary>
    public void Save(AuthTokens tokens)
    {
        _secrets.Write(SecretName, GarvoraJson.Serialize(tokens));
        lock (_lock) _current = tokens;
        // Raised after the lock is released, so handlers that read Current see the new tokens.
        Changed?.Invoke(tokens);
    }

    public void Clear()
    {
        _secrets.Delete(SecretName);
        lock (_lock) _current = null;
        Changed?.Invoke(null);
    }
}
