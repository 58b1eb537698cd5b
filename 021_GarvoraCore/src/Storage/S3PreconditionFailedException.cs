namespace Garvora.Core.Storage;

/// <summary>A conditional storage write whose precondition did not hold.</summary>
public sealed class S3PreconditionFailedException : IOException
{
    /// <summary>
    /// Derives from IOException, so it is also caught by handlers for general I/O errors.
    /// </summary>
    public S3PreconditionFailedException(string key) : base("Precondition failed: " + key) { }
}
