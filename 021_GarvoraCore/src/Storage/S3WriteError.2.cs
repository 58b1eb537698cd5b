namespace Garvora.Core.Storage;

/// <summary>
/// The service's parsed write failure — <see cref="Status"/>, the XML <c>Code</c> element and the
/// <c>Message</c> element. No credentials or signing material are extracted; the raw body is not kept.
/// </summary>
public sealed partial class S3WriteError : Exception
{
    /// <summary>
    /// HTTP status of the failed response.
    /// </summary>
    public int Status { get; }
    public string? Code { get; }
    public string? S3Message { get; }

    public S3WriteError(int status, string? code, string? s3Message)
        : base($"S3 {status} {code}: {s3Message}")
    { Status = status; Code = code; S3Message = s3Message; }

    /// <summary>
    /// The body is decoded as UTF-8 and scanned without an XML parser; a non-XML body gives null
    /// Code and Message.
    /// </summary>
    public static S3WriteError FromBody(int status, byte[] body)
    {
        var text = System.Text.Encoding.UTF8.GetString(body);
        return new S3WriteError(status, Element("Code", text), Element("Message", text));
    }

    /// <summary>Whether the service rejected the credentials as expired, invalid or in need of a refresh.</summary>
    public bool IsExpiredCredentials => Code is "ExpiredToken" or "InvalidToken" or "TokenRefreshRequired" or "InvalidAccessKeyId";

    /// <summary>
    /// Takes the first matching element, exact tag only, so attributes or namespace prefixes mean
    /// no match; an empty value counts as absent.
    /// </summary>
    internal static string? Element(string name, string xml)
    {
        var start = xml.IndexOf("<" + name + ">", StringComparison.Ordinal);
        if (start < 0) return null;
        // Skips the "<", the name and the ">", e.g. 6 characters for "Code".
        var valueStart = start + name.Length + 2;
        var end = xml.IndexOf("</" + name + ">", valueStart, StringComparison.Ordinal);
        if (end < 0) return null;
        var raw = xml.Substring(valueStart, end - valueStart).Trim();
        return raw.Length == 0 ? null : raw;
    }
}
