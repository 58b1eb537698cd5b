using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// A proof-of-delivery target snapshot — the order, plus whether it was closed
/// because it changed.
/// </summary>
public sealed record PodTarget(CourierOrder Order, bool ClosedBecauseChanged);
