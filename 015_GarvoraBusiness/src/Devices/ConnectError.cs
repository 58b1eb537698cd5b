namespace Garvora.Business.Devices;

/// <summary>Код ошибки подключения; текст для него подбирает получатель.</summary>
public enum ConnectError
{
    /// <summary>
    /// The member order fixes the underlying integer values, so new codes go at the end.
    /// </summary>
    NotFound, RateLimited, SessionNotAllowed, SessionEnded, AlreadyDecided, Mfa, PasswordReset,
    AsNotAllowed, LocationRequired, LocationForbidden, DeviceOwnerOnly, DeviceIdentity, DeviceInactive,
    Unavailable, Network, NotUsed, SessionUnknown, Generic,
}
