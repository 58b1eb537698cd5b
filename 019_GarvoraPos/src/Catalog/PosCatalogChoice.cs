using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>One catalog/kiosk choice with its effective value and where that value comes from. A
/// device override pins the device to a FIXED value (FollowsSite == false) — without one the choice
/// FOLLOWS the site.</summary>
public sealed record PosChoice<T>(
    T Value,
    PosValueOrigin Origin,
    T Site,
    PosValueOrigin SiteOrigin)
{
    /// <summary>True while the device follows the restaurant (no fixed device value).</summary>
    public bool FollowsSite => Origin is not PosValueOrigin.Device;
}

/// <summary>Effective values for the catalog-display / kiosk choices — one override
/// overrides one choice, other choices follow.</summary>
public static class PosCatalogChoice
{
    /// <summary>Resolves one override-able choice: the device value wins if set; otherwise the choice
    /// FOLLOWS the site value.</summary>
    public static PosChoice<T> Resolve<T>(T? device, T site, PosValueOrigin siteOrigin = PosValueOrigin.Point)
        where T : struct
        => device is { } d
            ? new PosChoice<T>(d, PosValueOrigin.Device, site, siteOrigin)
            : new PosChoice<T>(site, siteOrigin, site, siteOrigin);

    /// <summary>Catalog view (tiles / list): device override wins; else site value; else default Tiles.</summary>
    public static PosChoice<PosLayout> CatalogView(PosViewSettings? view, PosLayout? device)
        => Resolve(device, view?.CatalogView ?? PosLayout.Tiles, view?.CatalogViewOrigin ?? PosValueOrigin.Point);

    /// <summary>Category navigation (strip / drilldown): device override wins (null or Strip=0
    /// both read as "no override"); else site value; else default Strip.</summary>
    public static PosChoice<PosCategoryNavMode> CategoryNav(PosViewSettings? view, PosCategoryNavMode? device)
        => Resolve(
            device is PosCategoryNavMode.Strip ? null : device,
            view?.CategoryNavMode ?? PosCategoryNavMode.Strip,
            view?.CategoryNavOrigin ?? PosValueOrigin.Point);

    /// <summary>Service mode (dining-in / takeaway / delivery): device override wins; a site origin of
    /// Device reads as Point.</summary>
    public static PosChoice<PosServiceMode> ServiceMode(PosServiceMode site, PosValueOrigin siteOrigin, PosServiceMode? device)
        => Resolve(
            device,
            site,
            siteOrigin == PosValueOrigin.Device ? PosValueOrigin.Point : siteOrigin);

    /// <summary>Reads "display.catalog.view": the JSON string "list" gives List. Anything else falls
    /// back to Tiles.</summary>
    public static PosLayout ParseCatalogView(JsonNode v)
        => Str(v) == "list" ? PosLayout.List : PosLayout.Tiles;

    /// <summary>Reads "display.catalog.categories.view": the JSON string "drilldown" gives Drilldown.
    /// Anything else falls back to Strip.</summary>
    public static PosCategoryNavMode ParseCategoryNavMode(JsonNode v)
        => Str(v) == "drilldown" ? PosCategoryNavMode.Drilldown : PosCategoryNavMode.Strip;

    /// <summary>
    /// Returns the text only when the node is a JSON string. A number, boolean, object, array, JSON
    /// null or a missing node all give null, so the parsers above fall back to their defaults,
    /// Tiles or Strip, and never throw. The parsers compare the result exactly and case-sensitively
    /// with no trimming. For example, "List" or " list" reads as Tiles, and "Drilldown" reads as
    /// Strip.
    /// </summary>
    private static string? Str(JsonNode n)
        => n is JsonValue jv && jv.GetValueKind() == JsonValueKind.String ? jv.GetValue<string>() : null;
}
