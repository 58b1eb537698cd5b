namespace Garvora.Core.Support;

/// <summary>
/// The single user-facing classification for a failed network/storage/file operation, so
/// copy across the app has one vocabulary (say what failed, what still works, what the user
/// can do). The enum is stable for automation; the text is Russian per the app UI language.
/// Raw exception text never reaches the user.
/// </summary>
public enum UserFailure
{
    /// <summary>No network path or the server is unreachable.</summary>
    Network,
    /// <summary>Session/device expired, sign-in is needed again.</summary>
    Session,
    /// <summary>The server refused this action (403, device revoked or path denied).</summary>
    Denied,
    /// <summary>The requested object does not exist anymore.</summary>
    NotFound,
    /// <summary>The remote object changed underneath a compare-and-set write.</summary>
    Conflict,
    /// <summary>The server rejected the request as malformed.</summary>
    Invalid,
    /// <summary>The server is rate-limiting or busy; retrying later helps.</summary>
    Busy,
    /// <summary>The service returned an error or unexpected response.</summary>
    Service,
    /// <summary>A local store (database, keychain, asset) failed.</summary>
    LocalStorage,
    /// <summary>Writing or reading an export/attachment on disk failed.</summary>
    File,
    /// <summary>Anything not classified above; the detail is in the internal log.</summary>
    Unknown
}
