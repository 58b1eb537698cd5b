namespace Garvora.Core.Storage;

/// <summary>
/// Тег владельца, записавшего объект в бакет заказов.
/// </summary>
public static class WriterOwnerTag
{
    public const string Key = "writer-owner";
    public const string Header = "x-amz-tagging";

    /// <summary>
    /// Значение заголовка тегов, или <c>null</c>, если тег не ставится.
    /// </summary>
    public static string? HeaderValue(string? bucket, string? ordersBucket, string? ownerId, bool isStaff, bool brokerCredentials)
    {
        // Only the orders bucket is tagged. A null or blank orders bucket turns tagging off
        // entirely.
        if (string.IsNullOrWhiteSpace(ordersBucket) || bucket != ordersBucket) return null;
        var owner = ownerId?.Trim() ?? "";
        if (owner.Length == 0) return null;
        // Staff get the tag only when writing with broker credentials.
        if (isStaff && !brokerCredentials) return null;
        return Encode([(Key, owner)]);
    }

    /// <summary>
    /// Builds key=value pairs joined by '&amp;', with each key and value URI-encoded.
    /// </summary>
    public static string Encode(IEnumerable<(string Key, string Value)> tags) =>
        string.Join("&", tags.Select(t =>
            S3RequestSigner.UriEncode(t.Key, true) + "=" + S3RequestSigner.UriEncode(t.Value, true)));
}
