namespace Garvora.Courier.Core;

/// <summary>
/// The courier console's enums.
/// </summary>
public enum CourierAuthState { Loading, SignedOut, SignedIn }

/// <summary>
/// Load is a failed read, Stale an outdated view, Action a failed order action.
/// </summary>
public enum CourierError { Load, Stale, Action }

/// <summary>
/// A non-error "notice" - a calm reassurance that came back negative.
/// `NotSaved` is the write-failed case; `VerifyUnknown` is a read/verify that could not finish.
/// </summary>
public enum CourierNotice
{
    /// <summary>
    /// Only NotSaved and VerifyUnknown have a stated meaning here; the rest name outcomes by their
    /// own words.
    /// </summary>
    NotSaved, VerifyUnknown, Superseded, PaymentRejected, PaymentUnchecked, PendingRecheck,
    LifecycleChanged, HandedOver, Unassigned,
}

/// <summary>
/// One modal layer, bottom to top.
/// </summary>
public enum CourierOverlay { Tabs, Flow, Pod }

/// <summary>What the lifecycle strip names.</summary>
public enum CourierLifecycleLine
{
    /// <summary>
    /// The returning states are separate from the flow step so a cancelled return can be named on
    /// the strip.
    /// </summary>
    None, WaitUntil, WaitOver, Returning, ReturningCancelled,
}

/// <summary>The courier's segmented flow, in walk order.</summary>
public enum CourierFlowStep { Take, Returning, PickUp, Deliver }

/// <summary>
/// What ended the courier's assignment without their action.
/// </summary>
public enum AssignmentLoss { None, HandedOver, Unassigned }

/// <summary>
/// The console's accent colour, mapped to a theme resource by the view.
/// </summary>
public enum CourierAccent { Neutral, Delivering, Warn, AwaitingPickup, Delivered }

/// <summary>
/// A map stop and the icon it wears. `Courier` marks the asker rather than a place.
/// </summary>
public enum CourierMapStopKind { Restaurant, Order, Courier }

/// <summary>
/// Payment, in the map key's vocabulary.
/// </summary>
public enum CourierPaymentBadge { Cash, CardOnDelivery, OnlinePending, OnlinePaid }
