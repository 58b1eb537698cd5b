using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvora.Sync;

/// <summary>The always-on, **device-owned** working set (D52): which documents stay
/// pinned on the device.</summary>
public static class WorkingSet
{
    /// <summary>The catalog a POS reads on every paint.</summary>
    private static readonly Regex[] Catalog = [
        new("/menu_[A-Za-z-]+\\.json$", RegexOptions.CultureInvariant),
        new("/users/[^/]+/inventory/(products|barcode-index)\\.json$", RegexOptions.CultureInvariant)];

    /// <summary>Single-writer per account, so pinning is safe.</summary>
    private static readonly Regex Tables = new(
        "/users/[^/]+/(codes|floorplan|table-waiters)\\.json$",
        RegexOptions.CultureInvariant);

    /// <param name="docKey">The document path; anything from '?' on is ignored.</param>
    public static bool Pins(CopyDomain domain, string docKey)
    {
        // The query string is cut off before matching, so the anchored patterns see the bare path.
        var q = docKey.IndexOf('?', StringComparison.Ordinal);
        var path = q < 0 ? docKey : docKey[..q];
        return domain switch
        {
            CopyDomain.Staff or CopyDomain.Profile => true,
            CopyDomain.Catalog => Catalog.Any(r => r.IsMatch(path)),
            CopyDomain.Tables => Tables.IsMatch(path),
            _ => false
        };
    }
}
