/*
 * Builds the salon's service list from menu categories, keeping only items with status "active";
 * the loader sends each category snapshot from the repository through this filter to the caller's
 * callback.
 */
namespace Garvora.Business.Salon;

using Garvora.Business.Data;
using Garvora.Business.Menu;
using System.Threading;

/// <summary>Витрина услуг салона = активные позиции категорий меню.</summary>
public static class SalonCatalog
{
    /// <summary>
    /// Items keep their category order; an empty category list gives an empty result.
    /// </summary>
    public static IReadOnlyList<ServiceItem> ServicesOf(IEnumerable<CategorySummary> categories) =>
        [.. categories.SelectMany(c => c.Items.Where(i => i.Status == "active").Select(i => new ServiceItem(i.Id, i.Name, i.Price)))];

    /// <summary>
    /// Each callback the repository makes calls emit once, with the list rebuilt from that
    /// snapshot.
    /// </summary>
    public static Task LoadServicesAsync(MenuRepository menu, Action<IReadOnlyList<ServiceItem>> emit, CancellationToken ct = default) =>
        menu.LoadCategoriesAsync(snap => emit(ServicesOf(snap.Value)), ct);
}
