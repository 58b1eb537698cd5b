/*
 * Turns the cached catalogue, the location, the target order and the clock into one immutable
 * ScanGates value for a shift. Status, business type and country are normalised here, so
 * ScanDispatch works only on booleans and a lookup. The availability lookup closes over the
 * category list and scans it linearly on every call. Menu changes are therefore seen if the same
 * list instance is updated.
 */
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.RuSale;

namespace Garvora.Pos.Scan;

/// <summary>Assembles the host's scan gates from the cached catalogue.</summary>
public static class ScanGatesBuilder
{
    /// <summary>
    /// Compared with the business type after trimming and lower-casing, so " Retail " counts as
    /// retail.
    /// </summary>
    public const string BusinessTypeRetail = "retail";

    /// <summary>Order statuses the scan gate locks on; a paid ticket cannot be rolled.</summary>
    public static IReadOnlySet<string> LockedOrderStatuses { get; } =
        new HashSet<string>(["paid", "cancelled", "completed", "superseded"], StringComparer.Ordinal);

    private static IEnumerable<CdnMenuItem> AllItems(IEnumerable<CdnCategory> categories) =>
        categories.SelectMany(c => c.Items);

    /// <summary>The menu-availability lookup against the cached catalogue:
    /// <see cref="MenuAvailability.Available"/> while the dish is in the shift's cached menu and
    /// neither stop-listed, hidden nor off schedule.</summary>
    public static MenuAvailability MenuAvailabilityOf(
        IEnumerable<CdnCategory> categories, string productId,
        Func<CdnMenuItem, bool>? offSchedule = null)
    {
        // The first item whose Id matches wins; a missing product is NotInMenu, not Unavailable.
        var item = MenuItemOf(categories, productId);
        if (item is null) return MenuAvailability.NotInMenu;
        // Status is compared case-sensitively with "hidden"; a null offSchedule counts as on
        // schedule.
        var unavailable = item.Stoplist || item.Status == "hidden" || (offSchedule?.Invoke(item) ?? false);
        return unavailable ? MenuAvailability.Unavailable : MenuAvailability.Available;
    }

    /// <summary>The cached-menu item the availability lookup decides on, or null for a product
    /// outside the menu.</summary>
    public static CdnMenuItem? MenuItemOf(IEnumerable<CdnCategory> categories, string productId) =>
        AllItems(categories).FirstOrDefault(i => i.Id == productId);

    /// <summary>Builds the fixed gates for one shift. The curfew evaluation reads the local clock at
    /// build time, so a host holding sessions across midnight should rebuild the gates periodically.</summary>
    public static ScanGates Build(
        IReadOnlyList<CdnCategory> categories, LocationInfo? location = null,
        OrderSummary? targetOrder = null, TimeOnly? now = null, TimeProvider? clock = null,
        Func<CdnMenuItem, bool>? offSchedule = null)
    {
        // A null location or business type means not retail, which also keeps the curfew off.
        var isRetail = location?.BusinessType is { } biz && KotlinText.Trim(biz).ToLowerInvariant() == BusinessTypeRetail;
        return new ScanGates(
            TicketLocked: targetOrder?.Status is { } status && LockedOrderStatuses.Contains(status.ToLowerInvariant()),
            IsRuLocation: RuMarking.IsRuMarkingCountry(location?.Country),
            IsRetail: isRetail,
            AlcoholCurfewActive: isRetail && AlcoholCurfew.IsWithinAlcoholCurfew(now ?? TimeOnly.FromDateTime((clock ?? TimeProvider.System).GetLocalNow().DateTime)),
            MenuAvailabilityOf: id => MenuAvailabilityOf(categories, id, offSchedule));
    }
}
