using System.Net.WebSockets;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Core.Storage;

/// <summary>
/// Classifies a storage-read failure into the shared coarse <see cref="StorageReadFailure"/> set. Prefers the typed
/// <see cref="GarvoraCoreException.Kind"/> code (<see cref="CoreErrorKind.NotFound"/>/<see cref="CoreErrorKind.NotAuthenticated"/>/
/// <see cref="CoreErrorKind.InvalidToken"/>, or an <see cref="CoreErrorKind.HttpStatus"/> 404/401/403); then an
/// <see cref="S3WriteError"/> or a websocket failure; then offline detection; then scans the error's textual surface
/// for the store sentinels (<c>NoSuchKey</c>/<c>keyNotFound</c>/<c>AccessDenied</c>/<c>accessDenied</c>); anything
/// else is <see cref="StorageReadFailure.Failed"/>.
/// </summary>
public static class StorageReadFailures
{
    /// <summary>Classifies <paramref name="error"/> (the thrown exception) into the shared coarse set.</summary>
    public static StorageReadFailure Classify(Exception error)
    {
        // Typed codes come first because they are exact; text scanning is the last resort.
        if (error is GarvoraCoreException core)
        {
            return core.Kind switch
            {
                CoreErrorKind.NotFound => StorageReadFailure.NotFound,
                CoreErrorKind.NotAuthenticated or CoreErrorKind.InvalidToken => StorageReadFailure.Denied,
                CoreErrorKind.HttpStatus when core.StatusCode == 404 => StorageReadFailure.NotFound,
                CoreErrorKind.HttpStatus when core.StatusCode is 401 or 403 => StorageReadFailure.Denied,
                _ => StorageReadFailure.Failed,
            };
        }

        // Storage service errors carry the HTTP status and the service's error code.
        if (error is S3WriteError ws)
        {
            // A NoSuchKey code counts as NotFound whatever the status.
            if (ws.Status == 404 || ws.Code == "NoSuchKey") return StorageReadFailure.NotFound;
            if (ws.Status is 401 or 403) return StorageReadFailure.Denied;
            return StorageReadFailure.Failed;
        }

        // Websocket failures are treated as plain failures before the offline check can classify
        // them.
        if (error is WebSocketException) return StorageReadFailure.Failed;

        // Offline is checked before the text scan, so network errors never become NotFound or
        // Denied from their wording.
        if (GarvoraHttpClient.IsOffline(error)) return StorageReadFailure.Offline;

        // Fallback: the store's sentinels appear only in the error text.
        var detail = error.ToString();
        // ToString covers the type, message, inner exceptions and stack; the match is
        // case-sensitive, hence both spellings.
        if (detail.Contains("NoSuchKey", StringComparison.Ordinal) || detail.Contains("keyNotFound", StringComparison.Ordinal)) return StorageReadFailure.NotFound;
        if (detail.Contains("AccessDenied", StringComparison.Ordinal) || detail.Contains("accessDenied", StringComparison.Ordinal)) return StorageReadFailure.Denied;
        return StorageReadFailure.Failed;
    }
}
