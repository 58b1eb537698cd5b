using System.Text.Json.Nodes;
using Garvora.Delivery.Lifecycle;

namespace Garvora.Courier.Core;

/// <summary>Client-safe location metadata + cached location-settings fields.</summary>
public record LocationInfo(
    string Id, string DisplayName, string S3Prefix, string Currency,
    double? Lat = null, double? Lng = null,
    bool GuestOrdersBeforeAcceptance = false,
    string? Timezone = null, string? Phone = null, string? Address = null,
    int UnavailableWaitMin = 5,
    DeliveryRetry.Settings? AutoDispatchRetry = null);
