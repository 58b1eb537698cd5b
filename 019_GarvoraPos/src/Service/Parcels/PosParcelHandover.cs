using System;
using System.Collections.Generic;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.Parcels;

/// <summary>
/// Pickup-point "parcel handover board": opens the admin handover grid in the POS browser when this POS serves a
/// pickup point. The command is shown only while taking business and when the shop has the parcel.pickupPoint fact.
/// </summary>
public static class PosParcelHandover
{
    public const string CommandId = "parcelHandover";

    public const string PickupPoint = "pickup_point";

    /// <summary>
    /// Trims and ignores case, so " Pickup_Point " matches; a null business type gives false.
    /// </summary>
    public static bool IsPickupPoint(string businessType)
        => string.Equals(businessType?.Trim(), PickupPoint, StringComparison.OrdinalIgnoreCase);

    /// <summary>The admin handover grid in the given locale, falling back to "en".</summary>
    public static string HandoverUrl(string adminBase, string locale)
        => (adminBase ?? "").TrimEnd('/')
           + "/"
           + Uri.EscapeDataString(string.IsNullOrWhiteSpace(locale) ? "en" : locale.Trim())
           + "/parcels?tab=handover";

    /// <summary>
    /// Yields a state only while taking business and with the pickup-point fact; otherwise null.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[]
    {
        new PosCommandRule(CommandId, c => c.Taking && c.Has(Facts.PickupPoint)
            ? new PosCommandState(CommandId, true, 0)
            : null)
    };

    public static class Facts
    {
        /// <summary>
        /// The fact key the rule checks, distinct from the business-type value PickupPoint.
        /// </summary>
        public const string PickupPoint = "parcel.pickupPoint";
    }
}
