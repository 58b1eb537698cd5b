namespace Garvora.Core.Storage;

/// <summary>
/// The <c>X-Amz-Tagging: writer-owner=&lt;account_id&gt;</c> discriminator for order-draft writes. It is stamped
/// only on writes to the orders bucket that have an owner, and not on staff writes made without broker credentials.
/// </summary>
public static class WriterOwnerTag
{
    /// <summary>
    /// Tag key; the owner is URL-encoded into the value by Encode.
    /// </summary>
    public const string Key = "writer-owner";
    public const string Header = "x-amz-tagging";

    /// <summary>
    /// The header value for a SIGNED write to <paramref name="bucket"/>, or <see langword="null"/> when none applies:
    /// no orders bucket, bucket is not the orders bucket, no owner, or a staff writer without broker credentials.
    /// </summary>
    public static string? HeaderValue(string bucket, string ordersBucket, string ownerId, bool isStaff, bool brokerCredentials)
    {
        // Ordinal, case-sensitive comparison: a bucket differing only in case gets no tag.
        if (string.IsNullOrWhiteSpace(ordersBucket) || bucket != ordersBucket) return null;
        // Surrounding whitespace is trimmed, so an owner of spaces only counts as absent.
        var owner = ownerId?.Trim() ?? "";
        if (owner.Length == 0) return null;
        // Staff writes are tagged only when broker credentials were used.
        if (isStaff && !brokerCredentials) return null;
        return Encode([(Key, owner)]);
    }

    /// <summary>Encodes tags as a <c>key=value&amp;k2=v2</c> string (sigv4 URI-encoded).</summary>
    public static string Encode(IEnumerable<(string Key, string Value)> tags)
        => string.Join("&", tags.Select(t => S3RequestSigner.UriEncode(t.Key, true) + "=" + S3RequestSigner.UriEncode(t.Value, true)));
}
