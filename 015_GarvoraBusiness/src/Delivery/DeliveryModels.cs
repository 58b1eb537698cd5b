using System.Collections.Generic;
using Garvora.Business.Locations;

namespace Garvora.Business.Delivery;

/// <summary>The delivery fee tariff.</summary>
public sealed record DeliveryTariffView(
    double? BaseFee = null, double? FreeFrom = null, double? MinOrder = null,
    double? RadiusKm = null, int? EtaMinutes = null,
    bool DistancePricing = false, double? PerKm = null, double? MaxKm = null);

/// <summary>Delivery behavior settings: dispatch, offer mode and proof of delivery.</summary>
public sealed record DeliveryBehaviorDraft(
    bool AutoDispatch = false, DispatchSettingsDraft? Dispatch = null,
    bool OfferMode = false, int? OfferSec = null,
    string PodPin = "off", string PodPhoto = "optional")
{
    /// <summary>
    /// Never null: when Dispatch is null this builds a new DispatchSettingsDraft from three nulls
    /// on every read, so callers skip null checks but get a different instance each time, not
    /// Dispatch.
    /// </summary>
    public DispatchSettingsDraft D => Dispatch ?? new DispatchSettingsDraft(null, null, null);
}

/// <summary>The full delivery configuration: behavior, zones, tariff, enablement and venue.</summary>
public sealed record DeliveryConfigView(
    DeliveryBehaviorDraft Behavior,
    IReadOnlyList<DeliveryZoneView> Zones,
    DeliveryTariffView Tariff,
    bool DeliveryEnabled,
    (double Lat, double Lon)? Venue);
