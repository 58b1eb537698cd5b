/*
 * Defines the single exception type for core failures, tagged with a CoreErrorKind so callers can
 * branch on the kind instead of parsing the message. The constructor is private, so instances come
 * only from the static factories. Each factory builds the message and sets whichever of Url,
 * StatusCode, Key and Api applies, leaving the rest at null or zero.
 */
using Garvora.Core.Net;

namespace Garvora.Core.Support;

public enum CoreErrorKind
{
    InvalidUrl,
    Http,
    InvalidJson,
    MissingField,
    TypeMismatch,
    NotAuthenticated,
    InvalidToken,
    AuthParse,
    NotFound,
    RootMissing,
    TooLarge,
    Unauthorized,
    KeyNotFound,
    InvalidKey,
    Io,
    Credentials,
    Cancelled,
    HttpIO,
    Transport
}

public sealed class GarvoraCoreException : Exception
{
    private GarvoraCoreException(CoreErrorKind kind, string message, Exception? inner = null)
        : base(message, inner) => Kind = kind;

    public CoreErrorKind Kind { get; }

    public string? Url { get; private init; }

    /// <summary>
    /// Only the Http factory sets this, so it is 0 for every other kind.
    /// </summary>
    public int StatusCode { get; private init; }

    public string? Key { get; private init; }

    public ApiError? Api { get; private init; }

    public static GarvoraCoreException InvalidUrl(string url) =>
        new(CoreErrorKind.InvalidUrl, $"Invalid URL: {url}") { Url = url };

    /// <param name="method">Örn. <c>"GET"</c> / <c>"POST"</c>.</param>
    public static GarvoraCoreException Http(string url, int code, ApiError? api = null, string method = "GET")
    {
        // Example: method "POST", url "/x", code 500 and an ApiError whose Describe returns "boom"
        // give "POST /x -> HTTP 500: boom". A null api or a null Describe result drops the ": …"
        // suffix.
        var message = $"{method} {url} -> HTTP {code}" + (api?.Describe() is { } d ? ": " + d : "");
        return new GarvoraCoreException(CoreErrorKind.Http, message)
        {
            Url = url,
            StatusCode = code,
            Api = api
        };
    }

    public static GarvoraCoreException NotAuthenticated() =>
        new(CoreErrorKind.NotAuthenticated, "Not authenticated");

    public static GarvoraCoreException InvalidToken() =>
        new(CoreErrorKind.InvalidToken, "Invalid token");

    public static GarvoraCoreException NotFound(string key) =>
        new(CoreErrorKind.NotFound, $"Not found: {key}") { Key = key };
}
