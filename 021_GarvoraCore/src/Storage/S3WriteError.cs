/*
 * Turns an S3 XML error body into an exception by pulling the first Code and Message elements out
 * with plain string search, and flags codes that mean the credentials need renewing.
 */
using System.Text;

namespace Garvora.Core.Storage;

/// <summary>An S3 refusal, carrying its real status and Code. No presentation.</summary>
public sealed partial class S3WriteError : System.Exception
{
    public int Status { get; }
    public string Code { get; }
    public string S3Message { get; }

    // Reads the Code and Message elements of S3's XML error body.
    public static S3WriteError FromBody(int status, byte[] body)
    {
        var xml = Encoding.UTF8.GetString(body);
        return new S3WriteError(status, Element("Code", xml), Element("Message", xml));
    }

    public bool IsExpiredCredentials => Code
        is "ExpiredToken" or "InvalidToken" or "TokenRefreshRequired" or "InvalidAccessKeyId";

    internal static string? Element(string name, string xml)
    {
        var open = xml.IndexOf($"<{name}>", System.StringComparison.Ordinal);
        if (open < 0)
        {
            return null;
        }
        // Skips the opening tag: for "Code", length 4 plus 2 for the angle brackets puts start
        // just past "<Code>".
        var start = open + name.Length + 2;
        var close = xml.IndexOf($"</{name}>", start, System.StringComparison.Ordinal);
        if (close < 0)
        {
            return null;
        }
        var value = xml[start..close].Trim();
        // An element that is empty or only whitespace reads as null, the same as a missing one.
        return value.Length > 0 ? value : null;
    }
}
