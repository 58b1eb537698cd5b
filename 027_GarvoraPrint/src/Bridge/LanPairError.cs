namespace Garvora.Print.Bridge;

/// Reasons a LAN pairing with the bridge fails.
public enum LanPairError
{
    Unreachable,
    /// <summary>
    /// Bridge too old for secure pairing.
    /// </summary>
    OldBridge,
    NoSecure,
    InvalidPin,
    RateLimited,
    Network,
    FpRejected,
    /// <summary>
    /// Pinned fingerprint no longer matches the presented one.
    /// </summary>
    FpChanged,
    FpEchoAbandoned,
    FpEchoLeft,
}
