namespace Garvora.Business.PhotoEnhance;

/// <summary>An HTTP request the <see cref="PhotoEnhanceController" /> asks the host to transport.</summary>
/// <param name="Method">HTTP method.</param>
/// <param name="Path">Path below the product base URL.</param>
/// <param name="Query">Query parameters, kept in order; names and values are escaped when built into a URL.</param>
/// <param name="Body">UTF-8 JSON body, or null for a bodyless request.</param>
/// <param name="Headers">Additional request headers.</param>
public sealed record PhotoEnhanceHttpRequest(
    string Method,
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    string? Body,
    IReadOnlyDictionary<string, string> Headers)
{
    /// <summary>Base path plus query string, as a transport would build it on top of a base URL.</summary>
    public string Target => Query.Count == 0
        ? Path
        : Path + "?" + string.Join("&",
            Query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
}

/// <summary>The host's answer to a transported request.</summary>
/// <param name="Status">HTTP status code.</param>
/// <param name="Body">Raw response text.</param>
public sealed record PhotoEnhanceHttpResponse(int Status, string? Body);
