using Garvora.Delivery.Models;

namespace Garvora.Delivery.Windows.Map;

/// <summary>Which dispatch entity a map stop represents; drives the pin colour.</summary>
public enum MapStopKind
{
    /// <summary>
    /// Any new kind needs its own pin colour wherever the colour is chosen from this value.
    /// </summary>
    Restaurant,
    Order,
    Courier
}

/// <summary>
/// One labelled pin on the native map pane.
/// </summary>
public sealed record MapStop(
    string        Id,
    LatLng        Position,
    MapStopKind   Kind,
    string?       Label    = null,
    string?       Status   = null,
    bool          Selected = false);
