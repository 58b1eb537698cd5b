using Garvora.Auth.Tokens;
using Garvora.Core.Storage;

namespace Garvora.Auth.Aws;

public interface IS3CredentialsSource
{
    /// <summary>Resolve the caller's cached credentials.</summary>
    Task<ResolvedS3Credentials> ResolveAsync(CancellationToken ct = default);

    /// <summary>
    /// Drops the cached credentials so the next ResolveAsync fetches fresh ones; S3Client calls it
    /// only after a stale-credential 403.
    /// </summary>
    void Invalidate();
}

/// <summary>
/// The ownership tag for a write, or null when none applies.
/// </summary>
public delegate Task<string?> WriterOwnerTagger(string bucket, ResolvedS3Credentials credentials, CancellationToken ct);

/// <summary>
/// The writer stamp for a write, or null when none applies.
/// </summary>
public delegate Task<WriterStamp?> WriterStamper(string bucket, string key, ResolvedS3Credentials credentials, CancellationToken ct);
