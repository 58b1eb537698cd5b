using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Business.Images;
using Garvora.Business.Menu;
using Garvora.Core.Models;

namespace Garvora.App.Business;

/// <summary>
/// The menu tab's dish jobs that hold no view: the dish taken in or out of a venue by 015's membership rules
/// (<see cref="MenuMembership"/>, <see cref="MembershipWriter"/>), and a photo uploaded as the dish's original and
/// written to its image fields; a dish made and edited (<see cref="EditableDish"/> written by <see cref="DishCodec"/>), its
/// stock fields (<see cref="DishProductAttrs"/>), the order of dishes and categories, and the custom menus, each refused
/// as 015's editor refuses it (<see cref="MenuLabels"/>).
/// </summary>
internal static class MenuDishJobs
{
    /// <summary>The dish in or out of <paramref name="locationId"/>, from its <paramref name="locationPrices"/>: a dish
    /// sold everywhere (shared) has no venue of its own to leave, and taking out its last venue, which makes it sold
    /// everywhere, happens only once <paramref name="confirmLast"/> agrees. Says what was done, as the written map reads.</summary>
    public static async Task<string> ToggleVenueAsync(IMembershipApi api, string itemId, string categoryId,
        IReadOnlyDictionary<string, double> locationPrices, string locationId, Func<bool> confirmLast)
    {
        var state = MenuMembership.State(locationPrices, locationId);
        if (state == Membership.Shared)
            return "Sold at every venue: nothing was taken out (give it its own venues first)";
        if (state == Membership.Member && MenuMembership.RemovesLast(locationPrices, locationId) && !confirmLast())
            return "Kept at this venue";
        var (merged, _) = await MembershipWriter.WriteAsync(api, itemId, categoryId, locationId,
            member: state == Membership.NotMember, restorePrice: null);
        return MenuMembership.State(merged, locationId) switch
        {
            Membership.Member => "Now sold at this venue",
            Membership.Shared => "Taken out of its last venue: now sold at every venue",
            _ => "No longer sold at this venue",
        };
    }

    /// <summary>The photo uploaded as the dish's original, its path and version written to the dish's image fields.</summary>
    public static async Task<SignalResult> UploadPhotoAsync(ImageRepository images, MenuRepository menu, string categoryId,
        DishSummary dish, byte[] bytes, string ext)
    {
        var (rel, version) = await images.UploadDishOriginalAsync(dish.Id, bytes, ext);
        return await menu.UpdateDishDeltaAsync(categoryId, dish.Id, new JsonObject
        {
            ["imagePath"] = rel, ["imageVersion"] = version, ["imageCount"] = Math.Max(1, dish.ImageCount),
        });
    }

    /// <summary>A new dish last in <paramref name="category"/>, its menu item built as <see cref="DishCodec"/> builds a
    /// brand-new dish; refused without a name.</summary>
    public static Task<SignalResult> CreateDishAsync(MenuRepository menu, CategorySummary category, string name, double? price,
        string nowIso, string locale)
    {
        if (string.IsNullOrWhiteSpace(name)) return Task.FromResult(Refused(MenuLabels.ForLocale(locale).NameRequired));
        var categoryId = category.Id == MenuRepository.Uncategorized ? null : category.Id;
        var dish = new EditableDish
        {
            Id = Guid.NewGuid().ToString("N")[..12], CategoryId = categoryId, Name = name.Trim(), Price = price, SortOrder = category.Items.Count,
        };
        return menu.CreateDishAsync(categoryId, categoryId is null ? null : category.Name, DishCodec.ToMenuItemJson(dish, nowIso));
    }

    /// <summary>The dish's name, description and price written over its stored record (<see cref="MenuRepository.LoadDishAsync(string, DishSummary?, CancellationToken)"/>),
    /// only the changed keys (<see cref="DishCodec.Delta"/>); refused without a name or without a change. A dish in the
    /// synthetic <see cref="MenuRepository.Uncategorized"/> is sent with no category, as <see cref="CreateDishAsync"/> sends it.</summary>
    public static async Task<SignalResult> EditDishAsync(MenuRepository menu, string categoryId, DishSummary summary, string name,
        string description, double? price, string nowIso, string locale)
    {
        var labels = MenuLabels.ForLocale(locale);
        if (string.IsNullOrWhiteSpace(name)) return Refused(labels.NameRequired);
        var original = await menu.LoadDishAsync(summary.Id, summary);
        var edited = original with { Name = name.Trim(), Description = description.Trim(), Price = price ?? original.Price };
        if (DishCodec.Delta(original, edited).Count == 0) return Refused(labels.NoChanges);
        return await menu.UpdateDishFullAsync(categoryId == MenuRepository.Uncategorized ? null : categoryId, summary.Id,
            DishCodec.ToMenuItemJson(edited, nowIso, original));
    }

    /// <summary>The dish's stock fields (unit, barcode, minimum, par level, shelf life) written to the inventory mirror,
    /// the dish tracked; refused for a unit outside <see cref="DishProductAttrs.InventoryUnits"/>.</summary>
    public static async Task<SignalResult> SaveStockAsync(MenuRepository menu, DishSummary dish, DishProductAttrs attrs)
    {
        if (!DishProductAttrs.InventoryUnits.Contains(attrs.Unit))
            return Refused("Unit: one of " + string.Join(", ", DishProductAttrs.InventoryUnits));
        await menu.SaveDishProductAsync(dish.Id, dish.Name, dish.NameTranslations, attrs, trackStock: true);
        return new SignalResult(true, "success");
    }

    /// <summary>The dish one place up in its category: the category's dishes numbered in their new order, those whose
    /// number changed written.</summary>
    public static Task<SignalResult?> DishUpAsync(MenuRepository menu, CategorySummary category, DishSummary dish) =>
        UpAsync(category.Items, dish, (d, i) => d.SortOrder == i ? null : menu.SetSortOrderAsync(d.CategoryId, d.Id, i));

    /// <summary>The category one place up, the categories numbered in their new order (the synthetic
    /// <see cref="MenuRepository.Uncategorized"/> stays where it is).</summary>
    public static Task<SignalResult?> CategoryUpAsync(MenuRepository menu, IReadOnlyList<CategorySummary> categories, CategorySummary category) =>
        UpAsync(categories.Where(c => c.Id != MenuRepository.Uncategorized).ToList(), category,
            (c, i) => c.SortOrder == i ? null : menu.SetCategorySortOrderAsync(c.Id, i));

    /// <summary>The first refused write of the renumbering, else the last one's result; null when nothing moved.</summary>
    private static async Task<SignalResult?> UpAsync<T>(IReadOnlyList<T> list, T item, Func<T, int, Task<SignalResult>?> write)
    {
        var order = list.ToList();
        var at = order.IndexOf(item);
        if (at <= 0) return null;
        (order[at - 1], order[at]) = (order[at], order[at - 1]);
        SignalResult? last = null;
        for (var i = 0; i < order.Count; i++)
            if (write(order[i], i) is { } w && !(last = await w).Success) return last;
        return last;
    }

    /// <summary>A category photo uploaded as its original and written to the category's image settings.</summary>
    public static async Task<SignalResult> UploadCategoryPhotoAsync(ImageRepository images, MenuRepository menu, string categoryId,
        byte[] bytes, string ext)
    {
        var (file, _) = await images.UploadCategoryOriginalAsync(categoryId, bytes, ext);
        return await menu.SetCategoryImageAsync(categoryId, $"category-photos/{categoryId}/{file}");
    }

    /// <summary>The dish in or out of the owner's custom menu named <paramref name="menuName"/>, made when none is so
    /// named. The whole list is written back, so it is changed only from a read of the stored profile. Says what was done.</summary>
    public static async Task<string> ToggleCustomMenuAsync(MenuRepository menu, string menuName, string itemId, string locale)
    {
        var labels = MenuLabels.ForLocale(locale);
        var name = menuName.Trim();
        if (name.Length == 0) return labels.NameRequired;
        Snapshot<IReadOnlyList<CustomMenu>>? read = null;
        await menu.LoadCustomMenusAsync(s => read = s);
        if (read is not { Source: ReadSource.Network, Failure: null }) return labels.LoadFailed;
        var menus = read.Value.ToList();
        var at = menus.FindIndex(m => string.Equals(m.Name, name, StringComparison.CurrentCultureIgnoreCase));
        var member = at >= 0 && menus[at].ItemIds.Contains(itemId);
        if (at < 0) menus.Add(new CustomMenu { Id = Guid.NewGuid().ToString("N")[..12], Name = name, ItemIds = [itemId], SortOrder = menus.Count });
        else menus[at] = menus[at] with { ItemIds = member ? menus[at].ItemIds.Where(i => i != itemId).ToList() : [.. menus[at].ItemIds, itemId] };
        var saved = await menu.SaveCustomMenusAsync(menus);
        return !saved.Success ? "Not saved: " + (saved.Error ?? saved.DeliveryStatus) : member ? $"Taken out of {name}" : $"In {name}";
    }

    /// <summary>A write refused before it is sent, with the words that say why.</summary>
    private static SignalResult Refused(string why) => new(false, "failed", null, why, null);
}
