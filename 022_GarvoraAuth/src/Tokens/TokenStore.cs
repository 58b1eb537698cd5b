using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Garvora.Core.Json;
using Garvora.Core.Platform;

namespace Garvora.Auth.Tokens;

/// <summary>
/// The single writer of the locally persisted token envelope. JSON in,
/// JSON out.
/// </summary>
public sealed class TokenStore
{
    /// <summary>The secret entry the envelope lives in.</summary>
    public const string SecretName = "auth.tokens";

    /// <summary>How long a read of the secret stays good.</summary>
    public static readonly TimeSpan DefaultCacheFor = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One counter per secret store, so two stores over the same secret
    /// (two clients, a test beside an app) coordinate through the secret
    /// — which is what actually holds the envelope. A store mutation
    /// bumps it; every other store notices on its next read.
    /// </summary>
    static readonly ConditionalWeakTable<ISecretStore, Version> Versions = new();

    readonly object _lock = new();
    readonly ISecretStore _secrets;
    readonly Func<long> _nowMs;
    readonly Version _version;
    AuthTokens? _current;
    /// <summary>
    /// Separates "loaded and found nothing" from "never loaded", so a null result is cached too.
    /// </summary>
    bool _loaded;
    long _loadedAtMs;
    long _loadedVersion;

    /// <summary>
    /// A store over the given secret store, caching a read for
    /// <see cref="DefaultCacheFor"/> and noticing another store's writes
    /// over the shared secret.
    /// </summary>
    public TokenStore(ISecretStore secrets) : this(secrets, null) { }

    /// <summary>
    /// A store with an explicit cache lifetime and clock — the clock is
    /// a seam for tests, the lifetime a knob for callers that read a
    /// fresher picture than the default allows.
    /// </summary>
    public TokenStore(ISecretStore secrets, TimeSpan? cacheFor,
        Func<long>? nowMs = null)
    {
        _secrets = secrets;
        // TickCount64 is milliseconds since boot and is unaffected by wall-clock changes, so cache
        // ages cannot go negative or jump.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        CacheFor = cacheFor ?? DefaultCacheFor;
        // The table keys on the store instance's reference, so only stores given the same
        // ISecretStore object share a counter.
        _version = Versions.GetValue(secrets, _ => new Version());
    }

    /// <summary>How long a read of the secret stays good.</summary>
    public TimeSpan CacheFor { get; }

    /// <summary>The held envelope, after the last load or commit.</summary>
    public AuthTokens? Current { get { lock (_lock) return _current; } }

    /// <summary>
    /// A commit or a clear happened — the single place the client's
    /// signed-in state can change, so sign-out needs no per-call-site
    /// wiring. Fires on every commit and on a clear, even when the
    /// difference between signed in and out is only the access stamp
    /// (a refresh landing). Handlers are invoked synchronously from
    /// <see cref="Save"/> and <see cref="Clear"/>; subscribing does not
    /// touch the secret store.
    /// </summary>
    public event Action<AuthTokens?>? Changed;

    /// <summary>
    /// Loads the stored envelope, or <c>null</c> when there is none or
    /// it will not decode. A fresh cached read is returned without
    /// touching the secret store; a read with nothing but a hole in it
    /// is cached too, so repeated calls in a running app do not
    /// re-decode the whole auth store from the secret backend.
    /// </summary>
    public AuthTokens? Load()
    {
        lock (_lock)
        {
            // All three must hold. With the 15 s default, a read taken at 1000 ms is served until
            // 15999 ms and reloaded at 16000 ms, or sooner if any store commits.
            if (_loaded
                && _loadedVersion == Volatile.Read(ref _version.Value)
                && _nowMs() - _loadedAtMs < (long)CacheFor.TotalMilliseconds)
                return _current;
        }
        // The secret read runs outside the lock, so two concurrent misses may both read the
        // backend.
        return Reload();
    }

    public AuthTokens? Reload()
    {
        // The counter is taken before the read. A commit landing in between leaves this read
        // tagged with the older value, so the next Load reloads instead of keeping it.
        var version = Volatile.Read(ref _version.Value);
        var payload = _secrets.Read(SecretName);
        AuthTokens? stored = null;
        if (!string.IsNullOrEmpty(payload))
        {
            try
            {
                stored = GarvoraJson.Deserialize<AuthTokens>(payload);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException
                                            or InvalidOperationException)
            {
                stored = null;
            }
        }

        lock (_lock)
        {
            _current = stored;
            _loaded = true;
            _loadedAtMs = _nowMs();
            _loadedVersion = version;
        }
        return stored;
    }

    /// <summary>Writes the envelope and caches it.</summary>
    public void Save(AuthTokens tokens)
    {
        // If the write throws, the cache and the handlers are left untouched.
        _secrets.Write(SecretName, GarvoraJson.Serialize(tokens));
        Remember(tokens);
        // Handlers run outside the lock. A throwing handler skips the later ones and reaches the
        // caller after the envelope is already persisted.
        Changed?.Invoke(tokens);
    }

    /// <summary>Removes the stored envelope.</summary>
    public void Clear()
    {
        _secrets.Delete(SecretName);
        Remember(null);
        Changed?.Invoke(null);
    }

    void Remember(AuthTokens? tokens)
    {
        // Advance the shared counter before the new value becomes the
        // cached one, so another store over the same secret cannot read
        // the fresh envelope and then mistake it for its own write.
        var version = Interlocked.Increment(ref _version.Value);
        // Tagging the cache with its own increment lets this store serve its commit without
        // re-reading, while the others see the counter move and reload.
        lock (_lock)
        {
            _current = tokens;
            _loaded = true;
            _loadedAtMs = _nowMs();
            _loadedVersion = version;
        }
    }
    /// <summary>
    /// A class box so every store can take a ref to the one shared field.
    /// </summary>
    sealed class Version { public long Value; }
}
