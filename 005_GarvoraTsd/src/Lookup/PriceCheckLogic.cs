using Garvora.Scan.Classify;

namespace Garvora.Tsd.Lookup;

/// <summary>
/// One scan answered by the one resolver, for both modes. Online asks the
/// backend first; offline leans on the snapshot alone, for a session that
/// never reached a server. Neither path decides the online/offline question
/// itself: the caller asked once for the whole session and says so, per scan.
/// </summary>
public sealed class PriceCheckLogic
{
    private readonly ISnapshotStore _snapshot;
    private readonly string _scope;
    private readonly ILookupBackend _backend;

    public PriceCheckLogic(ISnapshotStore snapshot, string scope, ILookupBackend backend)
    {
        _snapshot = snapshot;
        _scope = scope;
        _backend = backend;
    }

    // Parsed classes that name a record which is not a product: what the
    // record is is known, and it is not a price.
    private static readonly HashSet<string> NotProductClasses =
        new(StringComparer.Ordinal) { "cell", "session", "task", "place", "sscc" };

    /// <summary>
    /// Scan kinds that are never products are settled before any lookup, so labels and bad codes
    /// never reach the backend or the snapshot.
    /// </summary>
    public async Task<CheckResult> CheckAsync(
        ScanClass scan, bool online, SnapshotMeta? meta)
    {
        switch (scan.Kind)
        {
            case ScanKind.ShippingPlace:
            case ScanKind.Cell:
            case ScanKind.Carton:
            case ScanKind.Session:
                return new CheckResult.NotProduct(scan.Code);
            case ScanKind.Unknown:
                return new CheckResult.Invalid(scan.Code);
        }

        if (online)
        {
            switch (await _backend.LookupAsync(scan.Code))
            {
                case TsdApiResult<LookupResponse>.Ok ok:
                    LookupResponse r = ok.Value;
                    if (r.Found)
                        return new CheckResult.Found(scan.Code, r.Matches, false);

                    string? cls = r.ParsedClass;
                    if (cls is not null && NotProductClasses.Contains(cls))
                        return new CheckResult.NotProduct(scan.Code);

                    // A pack container is never offered a global search, and neither is a code the
                    // server already gave a global hint for.
                    return new CheckResult.Unknown(
                        GlobalCode(scan),
                        r.Global,
                        SearchGlobal: r.Global is null && scan.Kind != ScanKind.PackContainer,
                        Offline: false);

                case TsdApiResult<LookupResponse>.Failed f:
                    // An error the server answered with is reported as such;
                    // with no connection at all, the snapshot answers instead.
                    if (f.Status != 0)
                        return new CheckResult.Failed(scan.Code, f.Code);
                    break;
            }
        }

        // Offline by request, or the backend said nothing at all
        // (Status == 0 means no connection, not an answer).
        return Offline(scan, meta);
    }

    /// <summary>What the snapshot alone can say, with the kind settled by scan alone.</summary>
    public CheckResult Offline(ScanClass scan, SnapshotMeta? meta)
    {
        TsdWarehouse? wh = meta?.Warehouse;
        // The kind comes from the scan alone; a product, several products, a label or nothing are
        // the only outcomes handled by name, and anything else is reported as invalid.
        CodeMatch hit = CodeResolver.Resolve(_snapshot, _scope, scan);

        return hit switch
        {
            // The stock is this device's, not the server's when we are offline.
            CodeMatch.Product p => new CheckResult.Found(scan.Code,
                [ToCard(p.Item, _snapshot.Stock(_scope, p.Item.Id))], Offline: true),

            CodeMatch.Ambiguous a => new CheckResult.Found(scan.Code,
                a.Products.Select(x => ToCard(x, _snapshot.Stock(_scope, x.Id))).ToList(), Offline: true),

            // Locally unknown and possibly elsewhere: "unknown", still, never "not found."
            CodeMatch.Unknown => new CheckResult.Unknown(GlobalCode(scan), null,
                SearchGlobal: false, Offline: true),

            CodeMatch.Label => new CheckResult.NotProduct(scan.Code),

            _ => new CheckResult.Invalid(scan.Code),
        };

        // With no warehouse in the metadata, the card gets an empty id, and with no sync time it
        // gets zero.
        ProductCard ToCard(TsdProduct p, double? stock)
            => ProductCard.FromSnapshot(p, wh?.Id ?? "", wh?.Name, wh?.Currency,
                stock, meta?.LotsJson, meta?.SyncedAtMs ?? 0);
    }

    /// <summary>The code a price server is asked about: bare digits when the spine is the whole story.</summary>
    public static string GlobalCode(ScanClass scan)
    {
        string? spine = scan.Kind is ScanKind.Gtin13 or ScanKind.Gtin14
            ? scan.Gtin ?? scan.ContentGtin
            : null;

        // Without a GTIN spine, the scanned text is asked about as it was read, only trimmed.
        if (spine is null)
            return scan.Code.Trim();

        // A 14-digit spine with a leading zero drops it, so "04006381333931" is asked as
        // "4006381333931"; any other spine is returned unchanged.
        return spine.Length == 14 && spine[0] == '0' ? spine[1..] : spine;
    }
}
