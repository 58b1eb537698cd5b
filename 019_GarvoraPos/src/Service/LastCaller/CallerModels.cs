namespace Garvora.Pos.Service.LastCaller;

/// <summary>
/// One call as shown on the "Last Caller" panel: identity, caller number, line,
/// start and end timestamps as strings, direction, the linked order, the outcome
/// and the name of whoever handled it.
/// </summary>
public sealed record CallerCall(
    string CallId, string CallerE164, string Line, string StartedAt, string EndedAt,
    string Direction, string? OrderId, string? Outcome, string? ClaimedByName);

/// <summary>
/// A classified call on the order's determination screen: the phone number,
/// whether the call is still active, whether an order already carries it, and
/// who handled it.
/// </summary>
public sealed record CallerCandidate(
    string CallId, string Phone, string? Line, string StartedAt, string? EndedAt,
    bool Active, bool Ordered, string? ClaimedByName);

/// <summary>
/// The caller actually linked to the open order, as shown on the POS identity
/// header; the order is optional.
/// </summary>
public sealed record CallerLink(string CallId, string? LocationId, string? OrderId = null);

/// <summary>The identity panel's view of a caller.</summary>
public sealed record CallerIdentity(
    string? Name, int TotalOrders, CallerDeliveryRef? LastDelivery = null);

/// <summary>
/// The caller's last delivery, held in CallerIdentity.LastDelivery. OrderId is declared
/// non-nullable and Domain may be null. As a record, two references are equal only when both Domain
/// and OrderId match, and two null Domains count as equal.
/// </summary>
public sealed record CallerDeliveryRef(string? Domain, string OrderId);

/// <summary>How a caller's ticket is opened: as a delivery, a pickup, or attached to the open ticket.</summary>
public enum CallerTicketMode { Delivery, Pickup, Attach }

/// <summary>What to do with a caller link when the active order changes.</summary>
public enum CallerLinkStep { Keep, Outcome, Drop }
