using System;
using System.Text.RegularExpressions;

namespace Garvora.Sync;

/// <summary>
/// Classifies an S3 object key into the <see cref="CopyDomain"/> it belongs to and (where observable) the
/// location it belongs to.
/// </summary>
public static class CopyDomains
{
    // The orders list page lives under a single cache key (`orders-list/...`), not per-location, so its location is unknown.
    private const string OrdersListPrefix = "api:orders-list/";

    // The CASH SHIFT cache entry IS keyed by its location, unlike most cache keys — so the location is recoverable.
    private const string CashShiftPrefix = "api:cash-shift/current/";

    /// <summary>The CASH-SHIFT cache key for one location — the single key shape shared by writers and the classifier.</summary>
    public static string CashShiftKey(string locationId) => CashShiftPrefix + locationId;

    // Most S3 keys embed the location as `/locations/<id>/`; capture the id when present.
    private static readonly Regex Location = new("/locations/([^/]+)/", RegexOptions.CultureInvariant);

    // Recover the location id from a stock lot file name when the path carries no `/locations/<id>/` segment.
    private static readonly Regex StockFile = new(@"/inventory/stock\.([^/]+)\.json$", RegexOptions.CultureInvariant);

    // Ordered (first match wins).
    private static readonly (Regex Pattern, CopyDomain Domain)[] Rules =
    [
        (R(@"/users/[^/]+/orders\.user\.json$"), CopyDomain.Orders),                                                       // account order index (client orders list)
        (R(@"\.order\.json$"), CopyDomain.Orders),                                                                         // single order files
        (R(@"/users/[^/]+/(codes|floorplan|table-waiters|reservations)\.json$"), CopyDomain.Tables),                      // tables cluster
        (R(@"/users/[^/]+/staff/[^/]+\.json$"), CopyDomain.Staff),                                                         // staff
        (R(@"/users/[^/]+/userprofile\.json$"), CopyDomain.Profile),                                                       // profile
        (R(@"/users/[^/]+/locations/[^/]+/(profile\.location|pos-settings)\.json$"), CopyDomain.Profile),
        (R(@"/users/[^/]+/(pos-settings|kds-settings)\.json$"), CopyDomain.Profile),                                       // account pos/kds settings
        (R(@"/users/[^/]+/inventory/stock\.[^/]+\.json$"), CopyDomain.Stock),                                              // stock lots
        (R(@"/users/[^/]+/inventory/(products|barcode-index)\.json$"), CopyDomain.Catalog),                                // account catalog (all-locations)
        (R(@"/users/[^/]+/menu-items/[^/]+\.json$"), CopyDomain.Catalog),                                                  // menu items
        (R(@"/menu_[A-Za-z-]+\.json$"), CopyDomain.Catalog),                                                               // menu files
    ];

    /// <summary>
    /// Every rule is culture-invariant, so matching does not depend on the current thread's
    /// culture.
    /// </summary>
    private static Regex R(string pattern) => new(pattern, RegexOptions.CultureInvariant);

    /// <summary>Classify a key (with or without query string); the query string is ignored. Returns <c>null</c> for a key that belongs to no domain.</summary>
    public static Match Classify(string key)
    {
        // Tested on the raw key, before any query string is cut, so "api:orders-list/p1?x=1" still
        // lands in Orders, with no location.
        if (key.StartsWith(OrdersListPrefix, StringComparison.Ordinal)) return new Match(CopyDomain.Orders, null);

        // The cash-shift cache key carries the location inline (`…/<locationId>`); recover it precisely — this one
        // is keyed BY location, unlike the embedded `/locations/<id>/` form the generic rules capture below.
        if (key.StartsWith(CashShiftPrefix, StringComparison.Ordinal))
            return new Match(CopyDomain.CashShift, key[CashShiftPrefix.Length..] is { Length: > 0 } loc ? loc : null);

        // Cut the query string so the `$`-anchored rules see the real end of the path:
        // "…/a.order.json?v=3" becomes "…/a.order.json".
        var q = key.IndexOf('?', StringComparison.Ordinal);
        var path = q < 0 ? key : key[..q];

        CopyDomain? domain = null;
        foreach (var (pattern, d) in Rules)
            if (pattern.IsMatch(path)) { domain = d; break; }
        // A key that no rule matches gets no domain at all rather than a guessed one.
        if (domain is not { } found) return null;

        // The `/locations/<id>/` capture applies to every domain:
        // "/users/u/locations/L1/pos-settings.json" yields Profile with "L1", and a key without
        // that segment yields no location.
        var m = Location.Match(path);
        var locationId = m.Success ? m.Groups[1].Value : null;
        // Only a location-scoped STOCK LOT keeps its id; a non-stock key must never carry a stray fragment.
        if (locationId is null && found == CopyDomain.Stock)
        {
            // Stock lots kept outside a location segment carry the id in the file name:
            // "/users/u/inventory/stock.L1.json" yields "L1".
            var sf = StockFile.Match(path);
            if (sf.Success) locationId = sf.Groups[1].Value;
        }
        return new Match(found, locationId);
    }

    /// <summary>A classified key: which versioned copy it belongs to and, where the key reveals it, the location id.</summary>
    public sealed record Match(CopyDomain Domain, string LocationId);
}
