using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Business.Menu
{
    // Plain-object projections the business artifacts receive — main built
    // them in UI.ProductMenu. They mirror the bridge's MenuCategoryDto /
    // MenuDishDto, so services stay bridge-agnostic.

    /// <summary>Category projection: everything the service could place, total or filtered.</summary>
    public sealed record CategorySummary(
        string Id,
        string Name,
        IReadOnlyDictionary<string, string> NameTranslations,
        int SortOrder = 0,
        string Status = "active",
        string? ParentId = null,
        IReadOnlyList<DishSummary>? Items = null,
        int ImageCount = 0,
        long? ImageVersion = null)
    {
        /// <summary>
        /// The positional Items parameter is nullable so callers may omit it; this property
        /// re-declares it so readers always get a list, empty rather than null, and `with` copies
        /// keep that guarantee.
        /// </summary>
        public IReadOnlyList<DishSummary> Items { get; init; } = Items ?? System.Array.Empty<DishSummary>();
    }

    /// <summary>Dish projection. Price null isn't placeable (price-0 is already
    /// filtered out upstream).</summary>
    public sealed record DishSummary(
        string Id,
        string Name,
        IReadOnlyDictionary<string, string> NameTranslations,
        double? Price = null,
        string Status = "active",
        int SortOrder = 0,
        string? CategoryId = null,
        int ImageCount = 0,
        long? ImageVersion = null,
        // Stop-list state: Stoplist = "off until further notice"; StoplistUntil =
        // an ISO instant for a timed stop, null = indefinite. A stop-listed dish
        // still passes the placeable gate — it just prices at 0 at checkout
        // (main's applyRestrictionsToPrice).
        bool Stoplist = false,
        string? StoplistUntil = null,
        // The dish's full browser JSON — operator settings the placeable core
        // doesn't model (weight limit, min-cost visibility, allergens…). The
        // watcher reads the same keys off it at call time.
        JsonObject? Raw = null,
        // Per-location stops (location id → until, null = indefinite) and per-location prices.
        IReadOnlyDictionary<string, string?>? StoplistByLocation = null,
        IReadOnlyDictionary<string, double>? LocationPrices = null)
    {
        public IReadOnlyDictionary<string, string?> StoplistByLocation { get; init; } =
            StoplistByLocation ?? new Dictionary<string, string?>();
        public IReadOnlyDictionary<string, double> LocationPrices { get; init; } =
            LocationPrices ?? new Dictionary<string, double>();
    }
}
