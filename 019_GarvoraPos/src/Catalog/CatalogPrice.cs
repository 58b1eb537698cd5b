using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Scan;
using Garvora.Scan;

namespace Garvora.Pos.Catalog;

/// <summary>A manual price override on a catalog row: the price, why it was set, and optionally when and by whom.</summary>
public sealed record PriceOverride(double Price, string Reason, string? At = null, string? By = null);

/// <summary>Reading one local mirror row for the price the till sells at.</summary>
public static class CatalogPrice
{
    /// <summary>A price worth showing: a finite number that is not negative.</summary>
    static bool IsPrice(double? v) => v is { } x && double.IsFinite(x) && x >= 0;

    /// <summary>The active override on a mirror row, absent when there is none or it does not read. Needs both fields:
    /// a price with no reason is not an override at all.</summary>
    public static PriceOverride? ActiveOverride(ScanProduct? p)
    {
        // Anything other than a JSON object, including JSON null or an array, means no override.
        if (p?.PriceOverride is not JsonObject o) return null;

        // A numeric string such as "4.50" is not accepted; only a JSON number counts as the price.
        var price = o["price"] is JsonValue pv && pv.GetValueKind() == JsonValueKind.Number ? pv.GetValue<double>() : (double?)null;
        var reason = o["reason"] is JsonValue rv && rv.GetValueKind() == JsonValueKind.String ? rv.GetValue<string>() : null;
        // Reason must be non-blank and price finite and non-negative; a zero price with a reason
        // is a valid override. "at" and "by" never block the override.
        return !IsPrice(price) || string.IsNullOrWhiteSpace(reason) ? null : new PriceOverride(price!.Value, reason!, Content(o["at"]), Content(o["by"]));
    }

    /// <summary>A wire field's content as a string: whatever shape it actually carries, never a reason to skip an
    /// override that has one.</summary>
    static string? Content(JsonNode? n) => n is JsonValue v
        ? v.GetValueKind() switch { JsonValueKind.String => v.GetValue<string>(), JsonValueKind.Null => null, _ => v.ToJsonString() }
        : null;

    /// <summary>A sellable row's list price: its own active override when it has one, else the catalog price —
    /// bit-identical where nothing is set.</summary>
    public static double PosListPrice(double catalogPrice, ScanProduct? mirror) => ActiveOverride(mirror)?.Price ?? catalogPrice;

    /// <summary>A SKU's line price: its active override first, else the row's own price. <see langword="null"/> when
    /// neither reads.</summary>
    public static double? SkuLinePrice(ScanProduct? skuMirror)
        => ActiveOverride(skuMirror)?.Price is { } o ? o
            : IsPrice(skuMirror?.Price) ? skuMirror!.Price
            : null;

    /// <summary>A menu item priced at a service date. <c>PriceChanges</c> empty is the backwards-compatible old shape
    /// and returns the item unchanged — same reference, no allocation.</summary>
    public static CdnMenuItem WithPriceOn(this CdnMenuItem item, string? date)
    {
        // A null date means no service date is known, so the catalog price stands as it is.
        if (item.PriceChanges.Count == 0 || date is null) return item;
        var p = PointSchedule.ListPriceOn(item.Price, item.PriceChanges, date);
        // Compared by value, so a schedule that lands on the current price keeps the original
        // reference and callers can test with ReferenceEquals.
        return p == item.Price ? item : item with { Price = p };
    }

    /// <summary>Whether a menu carries any price schedule to apply. On almost every menu this is <c>false</c>, which
    /// lets the caller keep the menu as it is.</summary>
    public static bool HasPriceChanges(this CdnMenu menu)
        => menu.Categories.Any(c => c.Items.Any(i => i.PriceChanges.Count > 0))
           || menu.Uncategorized.Any(i => i.PriceChanges.Count > 0);

    /// <summary>The whole menu at a date. Returns the same reference when nothing changes — most menus carry no schedule,
    /// and on those this is free.</summary>
    public static CdnMenu WithPriceChangesOn(this CdnMenu menu, string? date)
    {
        // The cheap schedule scan runs first so the common menu never prices any item.
        if (date is null || !menu.HasPriceChanges()) return menu;
        // Detects a real change by reference, relying on WithPriceOn returning the same instance
        // when the price is equal.
        bool anyCategory = menu.Categories.Any(c => c.Items.Any(i => !ReferenceEquals(i.WithPriceOn(date), i)));
        bool any = anyCategory || menu.Uncategorized.Any(i => !ReferenceEquals(i.WithPriceOn(date), i));
        // When anything changes, every category and item list is rebuilt, but unchanged items
        // inside them keep their references.
        return any
            ? menu with
              {
                  Categories = menu.Categories
                     .Select(c => c with { Items = c.Items.Select(i => i.WithPriceOn(date)).ToList() }).ToList(),
                  Uncategorized = menu.Uncategorized.Select(i => i.WithPriceOn(date)).ToList()
              }
            : menu;
    }

    /// <summary>One item re-priced from its local mirror: the mirror's active override, else the item's own price. An
    /// unchanged price is the same reference.</summary>
    public static CdnMenuItem WithListPrice(this CdnMenuItem item, IReadOnlyDictionary<string, ScanProduct> mirrors)
    {
        // An item with no mirror row, or a mirror without an active override, keeps its own price.
        double p = PosListPrice(item.Price, mirrors.GetValueOrDefault(item.Id));
        return p == item.Price ? item : item with { Price = p };
    }

    /// <summary>A whole menu against the local mirrors' overrides. A menu with no active override among the mirrors
    /// returns as the same reference.</summary>
    public static CdnMenu WithPriceOverrides(this CdnMenu menu, IReadOnlyDictionary<string, ScanProduct> mirrors)
    {
        // The check covers every mirror, not only those on this menu, so an override on an
        // unlisted row still rebuilds all lists with the same prices.
        if (mirrors.Count == 0 || !mirrors.Values.Any(m => ActiveOverride(m) is not null)) return menu;
        return menu with
        {
            Categories = menu.Categories.Select(c => c with
            {
                Items = c.Items.Select(i => i.WithListPrice(mirrors)).ToList()
            }).ToList(),
            Uncategorized = menu.Uncategorized.Select(i => i.WithListPrice(mirrors)).ToList()
        };
    }
}
