namespace Garvora.Auth.Aws;

/// <summary>Temporary AWS credentials from a Cognito Identity Pool.</summary>
public sealed record AwsCredentials(string AccessKeyId, string SecretKey, string SessionToken, long ExpirationEpochSec)
{
    /// <summary>
    /// Only the expiry is printed so the access key, secret key and session token never reach logs.
    /// </summary>
    public override string ToString() => $"AwsCredentials(exp={ExpirationEpochSec})";
}
