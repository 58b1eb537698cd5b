using Garvora.Core.Json;
using Garvora.Core.Platform;

namespace Garvora.Auth.Social;

/// <summary>
/// A sign-in that has started but not yet finished. It comes back as a deep link after the browser
/// hop, so the app must save what the callback hangs off across that hop. It is kept in the secret
/// store, and callers treat it as dead once it is older than <see cref="TtlMs"/>.
/// </summary>
public sealed record PendingSocial
{
    /// <summary>How long a pending sign-in is honoured. Past this it is dead: the ticket has
    /// expired and the user has moved on.</summary>
    public const long TtlMs = 10 * 60 * 1000;

    /// <summary>
    /// Stored in its wire form so the record round-trips through JSON; read back through
    /// SocialProviders.Of.
    /// </summary>
    public required string Provider { get; init; }
    public required string Cloud { get; init; }
    public required string Brand { get; init; }
    public required string State { get; init; }
    /// <summary>
    /// Unix milliseconds from the sign-in's clock, set when the browser hop starts; staleness is
    /// measured against this.
    /// </summary>
    public long StartedAtMs { get; init; }
    public bool AllowCreate { get; init; }
    public bool ExplicitBrand { get; init; }

    /// <summary>YC only: the PKCE verifier from the start step.</summary>
    public string? CodeVerifier { get; init; }

    /// <summary>YC only: the nonce from the start step.</summary>
    public string? Nonce { get; init; }

    /// <summary>YC only: the redirect URI sent at the start step.</summary>
    public string? RedirectUri { get; init; }

    /// <summary>AWS only: the private half of the key pair minted at the start step.</summary>
    public string? PrivateKey { get; init; }

    /// <summary>AWS only: the public half of the key pair minted at the start step.</summary>
    public string? PublicKey { get; init; }

    public override string ToString() => $"PendingSocial({Provider}, {Cloud}, {Brand})";
}

/// <summary>One sign-in at a time - persisted under a single secret-store key. Staleness is not
/// checked here; callers compare <see cref="PendingSocial.StartedAtMs"/> against the TTL.</summary>
public sealed class PendingSocialStore
{
    /// <summary>
    /// A single fixed key, so saving a new pending sign-in overwrites any earlier one.
    /// </summary>
    public const string SecretName = "auth.social-pending";

    private readonly ISecretStore _secrets;

    public PendingSocialStore(ISecretStore secrets) => _secrets = secrets;

    public void Save(PendingSocial p) => _secrets.Write(SecretName, GarvoraJson.Serialize(p));

    /// <summary>null when there is none or it cannot be read.</summary>
    public PendingSocial? Load() => GarvoraJson.TryDeserialize<PendingSocial>(_secrets.Read(SecretName), out var p) ? p : null;

    public void Clear() => _secrets.Delete(SecretName);
}
