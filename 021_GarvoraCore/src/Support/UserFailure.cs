using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Garvora.Core.Support;

/// <summary>
/// What went wrong. Every surface maps this to its own words.
/// </summary>
/// <remarks>
/// One deliberate collapse: everything that means "sign in again" - expired,
/// unauthenticated, an invalid token - is <see cref="Session"/>.
/// </remarks>
public enum UserFailure
{
    /// <summary>No signal: the network.</summary>
    Network,

    /// <summary>The account may not do that.</summary>
    Denied,

    /// <summary>The credential is stale or missing: sign in again.</summary>
    Session,

    /// <summary>Raced with something else.</summary>
    Conflict,

    /// <summary>The service is sick, unreachable, or mid outage.</summary>
    Service,

    /// <summary>A bug on our side; never the user's lot.</summary>
    Bug,

    /// <summary>Gone, renamed, deleted, or expired.</summary>
    NotFound,

    /// <summary>Too many requests.</summary>
    Busy,

    /// <summary>They sent something the system refused.</summary>
    Invalid,

    /// <summary>The user's world: full disk, locked or missing file, lost device, gone volume.</summary>
    File,

    /// <summary>The local journal could not take the write: it failed or is full.</summary>
    Journal,

    /// <summary>The one we did not name.</summary>
    Unknown,
}

/// <summary>Maps any error to a <see cref="UserFailure"/> by analysing its structure.</summary>
public static class UserFailures
{
    /// <summary>
    /// The one interpretation point. Structure, never message text or locale:
    /// a string match breaks silently under translation or an upstream rewording.
    /// A field or a type breaks loudly.
    /// </summary>
    public static UserFailure Classify(Exception error)
    {
        // Arms are tried top to bottom and the first match wins, so order carries meaning.
        // HttpIOException derives from IOException and must stay above the IOException arm, or a
        // dropped connection would read as File. S3WriteError has an integer Status, so its arms
        // must stay above the reflected-status arm, or its Code would be ignored. An
        // AggregateException with zero or several inner exceptions skips the unwrap and falls
        // through to the later arms. A reflected status of zero means no response arrived, and
        // reads as Network.
        return error switch
        {
            null => UserFailure.Unknown,

            // A wrapper that carries one real exception is classified by the one it carries.
            AggregateException { InnerExceptions.Count: 1 } a => Classify(a.InnerExceptions[0]),

            GarvoraCoreException c => c.Kind switch
            {
                CoreErrorKind.NotAuthenticated or CoreErrorKind.InvalidToken => UserFailure.Session,
                CoreErrorKind.NotFound => UserFailure.NotFound,
                CoreErrorKind.Http => FromStatus(c.StatusCode, c.Api?.Code ?? c.Api?.Error),
                _ => UserFailure.Unknown,
            },

            // The cloud edges. The CODE is the meaning; the status beside it is only the
            // fallback when the code names nothing known here.
            Storage.S3WriteError s when s.Code == "NoSuchKey" => UserFailure.NotFound,
            Storage.S3WriteError s when s.Code == "PreconditionFailed" => UserFailure.Conflict,

            // Every way of saying the credential is stale: the user's only move is to
            // sign in again.
            Storage.S3WriteError s when s.Code is "ExpiredToken" or "InvalidToken" or "TokenRefreshRequired" =>
                UserFailure.Session,

            Storage.S3WriteError s => FromStatus(s.Status, s.Code),

            // An unreachable host is the network; otherwise the HTTP status, where the
            // transport carries one.
            HttpRequestException h when Net.GarvoraHttpClient.IsOffline(h) => UserFailure.Network,

            HttpRequestException h when h.StatusCode is HttpStatusCode code =>
                FromStatus((int)code, null),

            HttpRequestException => UserFailure.Network,

            // Each of these is the peer ending the conversation mid-way, or a deadline
            // passing: every one of them is the network, never the service.
            TimeoutException
                or TaskCanceledException
                or HttpIOException
                or System.Net.WebSockets.WebSocketException => UserFailure.Network,

            // A body we could not parse is the service's fault, not the user's.
            JsonException => UserFailure.Service,

            // Any other exception that carries a status is classified by it.
            _ when StatusOf(error) is int status =>
                status != 0 ? FromStatus(status, CodeOf(error)) : UserFailure.Network,

            // File last: a socket underneath an IOException is still the network.
            UnauthorizedAccessException or IOException =>
                Net.GarvoraHttpClient.IsOffline(error) || error.InnerException is System.Net.Sockets.SocketException
                    ? UserFailure.Network
                    : UserFailure.File,

            _ when Net.GarvoraHttpClient.IsOffline(error)
                || error.InnerException is System.Net.Sockets.SocketException => UserFailure.Network,

            _ => Storage.StorageReadFailures.Classify(error) switch
            {
                Storage.StorageReadFailure.Offline => UserFailure.Network,
                Storage.StorageReadFailure.Denied => UserFailure.Denied,
                Storage.StorageReadFailure.NotFound => UserFailure.NotFound,
                _ => UserFailure.Unknown,
            },
        };
    }

    /// <summary>
    /// Reads a failure back from its name. Only a defined member counts; numbers do not.
    /// </summary>
    public static bool TryParseName(string text, out UserFailure failure)
    {
        failure = UserFailure.Unknown;
        // The letter check rejects numeric text such as "3" or "-1", which Enum.TryParse would
        // otherwise accept. It also rejects leading whitespace. Matching is case-sensitive, so
        // "network" fails.
        return !string.IsNullOrEmpty(text)
            && char.IsLetter(text[0])
            && Enum.TryParse<UserFailure>(text, false, out failure)
            && Enum.IsDefined(failure);
    }

    /// <summary>
    /// Reads the status code wherever an exception has put it. Detected by
    /// NAME, so any exception type with an integer <c>Status</c> is covered.
    /// </summary>
    private static int? StatusOf(Exception e)
    {
        // Only a public instance property typed exactly int counts; int?, long or a non-public
        // Status yields null.
        var property = e.GetType().GetProperty(
            "Status", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (property?.PropertyType != typeof(int))
        {
            return null;
        }
        try
        {
            // A getter that throws surfaces as TargetInvocationException and is treated as "no
            // status", not rethrown.
            return (int?)property.GetValue(e);
        }
        catch (System.Reflection.TargetInvocationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The business code, where the exception carries one. Reflected for the same
    /// reason <see cref="StatusOf"/> is. <c>Code</c> when there is one, <c>Error</c>
    /// otherwise.
    /// </summary>
    private static string CodeOf(Exception e)
    {
        // Code is tried before Error. An empty or null Code falls through to Error.
        foreach (var name in new[] { "Code", "Error" })
        {
            var property = e.GetType().GetProperty(
                name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property?.PropertyType != typeof(string))
            {
                continue;
            }
            try
            {
                if (property.GetValue(e) is string code && code.Length > 0)
                {
                    return code;
                }
            }
            catch (System.Reflection.TargetInvocationException) { }
        }
        // Null when neither property exists as a string or both are empty. FromStatus then matches
        // no code-specific arm.
        return null;
    }

    /// <summary>
    /// Maps an HTTP status, with the business code where there is one, to a
    /// <see cref="UserFailure"/>.
    /// </summary>
    public static UserFailure FromStatus(int status, string code) =>
        status switch
        {
            401 => UserFailure.Session,
            // 403 is "this account may not do that", which is a Denied - unless the server
            // says the credential itself is the problem, when the fix is to sign in again.
            403 when code is "not_signed_in" or "token_expired" or "ExpiredToken" => UserFailure.Session,
            403 => UserFailure.Denied,
            404 or 410 => UserFailure.NotFound,
            409 or 412 => UserFailure.Conflict,
            400 or 422 => UserFailure.Invalid,
            408 => UserFailure.Network,
            429 => UserFailure.Busy,
            >= 500 and < 600 => UserFailure.Service,
            _ => UserFailure.Unknown,
        };
}
