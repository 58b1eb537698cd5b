using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Scan;

/// <summary>
/// RuCzInReceipt and RuEgaisInReceipt are never set here, so they keep their default of false.
/// </summary>
public static class ScanGatesBuilder
{
    /// <summary>Тип бизнеса «розница», сравнивается без учёта регистра.</summary>
    public const string BusinessTypeRetail = "retail";

    /// <summary>Статусы заказа, после которых черновик запечатан.</summary>
    public static IReadOnlySet<string> LockedOrderStatuses { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "paid", "cancelled", "completed", "superseded",
        };

    private static IEnumerable<CdnMenuItem> AllItems(IEnumerable<CdnCategory> categories) =>
        categories.SelectMany(c => c.Items);

    public static MenuAvailability MenuAvailabilityOf(
        IEnumerable<CdnCategory> categories,
        string productId,
        Func<CdnMenuItem, bool>? offSchedule = null)
    {
        var item = MenuItemOf(categories, productId);
        if (item is null)
        {
            return MenuAvailability.NotInMenu;
        }
        // Available only when the item is not stop-listed, its status is not exactly "hidden", and
        // offSchedule does not return true. A null offSchedule counts as on schedule.
        return !item.Stoplist && item.Status != "hidden" && offSchedule?.Invoke(item) != true
            ? MenuAvailability.Available
            : MenuAvailability.Unavailable;
    }

    /// <summary>
    /// The first match across categories wins if an id appears twice.
    /// </summary>
    public static CdnMenuItem? MenuItemOf(IEnumerable<CdnCategory> categories, string productId) =>
        AllItems(categories).FirstOrDefault(i => i.Id == productId);

    public static ScanGates Build(
        IReadOnlyList<CdnCategory> categories,
        LocationInfo? location = null,
        OrderSummary? targetOrder = null,
        TimeOnly? now = null,
        TimeProvider? clock = null,
        Func<CdnMenuItem, bool>? offSchedule = null)
    {
        var businessType = location?.BusinessType;
        // Whitespace is trimmed and case is ignored, so " Retail " counts as retail.
        var retail = businessType is not null && KotlinText.Trim(businessType).ToLowerInvariant() == BusinessTypeRetail;
        var status = targetOrder?.Status;
        // An explicit now wins over clock. With neither, the system local time is used.
        var effectiveNow = now ?? TimeOnly.FromDateTime((clock ?? TimeProvider.System).GetLocalNow().DateTime);
        // Status is lowercased before the match, so "Paid" locks the ticket. A null status never
        // locks. The curfew is only checked for retail.
        return new ScanGates(
            TicketLocked: status is not null && status.ToLowerInvariant() is var lower && LockedOrderStatuses.Contains(lower),
            IsRuLocation: RuMarking.IsRuMarkingCountry(location?.Country),
            IsRetail: retail,
            AlcoholCurfewActive: retail && AlcoholCurfew.IsWithinAlcoholCurfew(effectiveNow),
            MenuAvailabilityOf: id => MenuAvailabilityOf(categories, id, offSchedule));
    }
}
