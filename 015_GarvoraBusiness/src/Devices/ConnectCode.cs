namespace Garvora.Business.Devices;

/// <summary>Why a code wasn't accepted — a fact, not a sentence: each screen words it for itself.</summary>
public enum ConnectError
{
    /// <summary>
    /// Each screen words these itself, so a new value needs a line on every screen that maps them.
    /// </summary>
    NotFound,
    RateLimited,
    SessionNotAllowed,
    SessionEnded,
    AlreadyDecided,
    Mfa,
    PasswordReset,
    AsNotAllowed,
    LocationRequired,
    LocationForbidden,
    DeviceOwnerOnly,
    DeviceIdentity,
    DeviceInactive,
    Unavailable,
    Network,
    NotUsed,
    SessionUnknown,
    Generic,
}

public enum LoginCodeKind { Device, Admin }
