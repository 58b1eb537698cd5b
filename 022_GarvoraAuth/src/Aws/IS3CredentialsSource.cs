/*
 * Declares how S3 credentials are resolved and invalidated, and the two delegates S3Client calls
 * to tag and stamp each PUT.
 */
namespace Garvora.Auth.Aws;

public interface IS3CredentialsSource
{
    Task<ResolvedS3Credentials> ResolveAsync(CancellationToken ct = default);
    void Invalidate();
}

public delegate Task<string?> WriterOwnerTagger(string bucket, ResolvedS3Credentials credentials, CancellationToken ct);
public delegate Task<WriterStamp?> WriterStamper(string bucket, string key, ResolvedS3Credentials credentials, CancellationToken ct);
