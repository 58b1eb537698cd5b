using Garvora.Core.Net;

namespace Garvora.Core.Support;

/// <summary>
/// Builds the <see cref="CoreErrorKind"/>-coded <see cref="GarvoraCoreException"/> values:
/// <see cref="InvalidUrl"/> (URL guard), <see cref="Http"/> (HTTP failure — the only kind that may carry an
/// <see cref="ApiError"/>), <see cref="NotAuthenticated"/>, <see cref="InvalidToken"/>, <see cref="NotFound"/>.
/// </summary>
public sealed class GarvoraCoreException : Exception
{
    /// <summary>
    /// Private so every instance comes from a factory below, which is what keeps Kind consistent
    /// with the Url, StatusCode, Key and Api fields it sets.
    /// </summary>
    private GarvoraCoreException(CoreErrorKind kind, string message, Exception? inner = null)
        : base(message, inner) => Kind = kind;

    /// <summary>Which failure this is — callers branch on this instead of parsing the message.</summary>
    public CoreErrorKind Kind { get; }

    /// <summary>The URL involved, wherever it is known.</summary>
    public string? Url { get; private init; }

    /// <summary>The HTTP status, for <see cref="CoreErrorKind.HttpStatus"/>.</summary>
    public int StatusCode { get; private init; }

    /// <summary>The storage key, for <see cref="CoreErrorKind.NotFound"/>.</summary>
    public string? Key { get; private init; }

    /// <summary>
    /// The server's structured error body on an <c>HttpStatus</c> failure, when one was supplied.
    /// <c>Message</c> stays the plain triage line <c>"METHOD url -&gt; HTTP code[: description]"</c>, where the
    /// description is <see cref="ApiError.Describe"/>.
    /// </summary>
    public ApiError? Api { get; private init; }

    /// <summary>A URL that failed validation.</summary>
    public static GarvoraCoreException InvalidUrl(string url) =>
        new(CoreErrorKind.InvalidUrl, $"Invalid URL: {url}") { Url = url };

    /// <summary>A request completed with a non‑success status.</summary>
    public static GarvoraCoreException Http(string url, int code, ApiError? api = null, string method = "GET") =>
        new(CoreErrorKind.HttpStatus,
            $"{method} {url} -> HTTP {code}{(api?.Describe() is { } description ? ": " + description : "")}",
            null) { Url = url, StatusCode = code, Api = api };

    /// <summary>No credentials are held.</summary>
    public static GarvoraCoreException NotAuthenticated() =>
        new(CoreErrorKind.NotAuthenticated, "Not authenticated");

    /// <summary>The operation's bearer token was rejected.</summary>
    public static GarvoraCoreException InvalidToken() =>
        new(CoreErrorKind.InvalidToken, "Invalid token");

    /// <summary>An object/content/key miss.</summary>
    public static GarvoraCoreException NotFound(string key) =>
        new(CoreErrorKind.NotFound, $"Not found: {key}") { Key = key };
}
