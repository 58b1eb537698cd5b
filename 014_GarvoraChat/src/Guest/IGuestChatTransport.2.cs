namespace Garvora.Chat.Guest;

/// <summary>
/// A failed guest chat request. Carries the error code (e.g. NOT_FOUND) and
/// the HTTP status.
/// </summary>
public sealed class GuestChatApiException : Exception
{
    /// <summary>
    /// Error code string such as NOT_FOUND, kept separate from the numeric HTTP status.
    /// </summary>
    public string Code { get; }
    public int Status { get; }
    /// <summary>The request field the server named as the cause ("" when none).</summary>
    public string Field { get; }

    public GuestChatApiException(string code, int status = 0, string field = "") : base(code)
    {
        Code = code;
        Status = status;
        Field = field;
    }
}

/// <summary>
/// The guest chat HTTP seam. The production implementation
/// (<see cref="HttpGuestChatTransport"/>) targets the admin chat surface,
/// authenticating with the session's CURRENT ID token as
/// <c>Authorization: Bearer</c> ALONE, with no retry on failures. The
/// transport returns the raw status + body for any response; callers decide
/// what a status means.
/// </summary>
public interface IGuestChatTransport
{
    /// <param name="method">GET/POST/PATCH.</param>
    /// <param name="path">starting with '/'.</param>
    /// <param name="json">a JSON body, or null for no body.</param>
    Task<GuestChatHttpResponse> SendAsync(
        HttpMethod method, string path, string? json, CancellationToken ct = default);
}
