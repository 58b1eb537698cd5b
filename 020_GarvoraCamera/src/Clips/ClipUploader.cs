/*
 * Sends a clip file as an HTTP PUT body to an upload URL with the caller's headers and turns the
 * outcome into a Result that says whether to retry. An invalid URL or an empty file fails at once
 * as not retryable, and network errors fail as retryable with code 0.
 */
namespace Garvora.Camera.Clips;

public static class ClipUploader
{
    /// <summary>
    /// Every call shares this one client, and redirects are not followed, so a 3xx reply comes back
    /// as a non-retryable failure code.
    /// </summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(15),
        AllowAutoRedirect = false,
    }) { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Headers in this set go on the content object, because HttpClient rejects them in the
    /// request's own header collection.
    /// </summary>
    private static readonly HashSet<string> ContentHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Type", "Content-MD5", "Content-Encoding", "Content-Language",
        "Content-Disposition", "Content-Range", "Expires", "Last-Modified",
    };

    /// <summary>
    /// Blocks the calling thread until the async upload finishes.
    /// </summary>
    public static Result Upload(string file, string url, IReadOnlyDictionary<string, string> headers)
        => UploadAsync(file, url, headers, Shared).GetAwaiter().GetResult();

    public static async Task<Result> UploadAsync(string file, string url,
        IReadOnlyDictionary<string, string> headers, HttpClient? client = null,
        CancellationToken ct = default)
    {
        client ??= Shared;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            return new Result(false, 0, "upload url is not a valid http/https URL", false);
        if (new FileInfo(file).Length == 0)
            return new Result(false, 0, "clip file is empty", false);

        await using var stream = File.OpenRead(file);
        using var content = new StreamContent(stream);
        using var request = new HttpRequestMessage(HttpMethod.Put, parsed) { Content = content };
        foreach (var (k, v) in headers)
        {
            if (ContentHeaders.Contains(k)) content.Headers.TryAddWithoutValidation(k, v);
            else request.Headers.TryAddWithoutValidation(k, v);
        }

        int code;
        try
        {
            // ResponseHeadersRead lets the call return once the status arrives, and the unread
            // body is released when the response is disposed.
            using var resp = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            code = (int)resp.StatusCode;
        }
        catch (HttpRequestException e) { return new Result(false, 0, e.Message, true); }

        // Any 2xx counts as success; 408 and any 5xx are
        // marked retryable, other codes are not.
        if (code < 200 || code > 299) return new Result(false, code, null, code == 408 || (code >= 500 && code <= 599));
        return new Result(true, code);
    }

    public sealed record Result(bool Ok, int Code, string? Error = null, bool Retryable = true);
}
