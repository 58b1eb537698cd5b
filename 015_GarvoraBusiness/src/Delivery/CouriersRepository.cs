namespace Garvora.Business.Delivery;

/// <summary>
/// What one of this location's own couriers is doing right now.
/// </summary>
public enum CourierState
{
    /// <summary>On the road with an order now.</summary>
    Live,
    /// <summary>On shift and ready for the next send-out.</summary>
    OnShift,
    /// <summary>On shift, but taking a break.</summary>
    OnBreak,
    /// <summary>Seen recently, but off shift.</summary>
    Seen,
    /// <summary>No fix for a while.</summary>
    Offline,
}

/// <summary>Why a couriers request failed — the screen maps it to text rather than showing a raw tag.</summary>
public enum CouriersFailure { Offline, Session, Forbidden, Unavailable, Server, Rejected }
