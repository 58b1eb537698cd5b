namespace Garvora.Auth.Aws;

/// <summary>The S3 signing keys an <see cref="IS3CredentialsSource"/> resolved, and whether they
/// came from the staff storage broker (<paramref name="Broker"/>) rather than the Identity Pool.</summary>
public sealed record ResolvedS3Credentials(AwsCredentials Credentials, bool Broker);
