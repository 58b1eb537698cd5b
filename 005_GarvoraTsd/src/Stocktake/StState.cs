namespace Garvora.Tsd.Stocktake;

/// <summary>
/// Derived state of a stocktake TSD session: the server snapshot with every pending TSD
/// event folded over it. The projection computes it and the screen never changes it, so
/// the offline UI and the web client agree and a count done offline shows its product at
/// once. A snapshot refresh folds the pending events again instead of overwriting them.
///
/// Sessions are multi-user. A *pending* session holds the server counts plus the
/// unsubmitted events of all participants. A *submitted* or closed session shows only the
/// signer's own events, folded over their baseline.
/// </summary>
public sealed record StState
{
    /// <summary>Session uuid.</summary>
    public string SessionId { get; init; }

    /// <summary>pending / submitted / closed / cancelled.</summary>
    public TsdSessionStatus Status { get; init; }

    /// <summary>Server rev of the baseline.</summary>
    public long Rev { get; init; }

    /// <summary>What it counts: full / zones / reference. A <c>reference</c> session is a
    /// non-binding count of specific products, and its posted result changes no stock.
    /// It cannot change after creation.</summary>
    public StScope Scope { get; init; } = new("full", null);

    /// <summary>The creator chose blind counting, so no theoretical quantity is shown.</summary>
    public bool Blind { get; init; } = true;

    /// <summary>Expected-stock rule: "sum-zones" / "zone-mine" / "zone-other" /
    /// "product-signer". "sum-zones" until the catalog loads.</summary>
    public string Rule { get; init; } = "sum-zones";

    /// <summary>The session's fixed zone (uuid or code). It is set at creation and cannot
    /// change.</summary>
    public string Zone { get; init; }

    /// <summary>SUB that created this session (shown in the pending-sessions list).</summary>
    public string CreatedBySub { get; init; }

    /// <summary>Every SUB that counted here, in the order they first counted. Empty while
    /// loading.</summary>
    public IReadOnlyList<string> Participants { get; init; } = Array.Empty<string>();

    /// <summary>The session's events, oldest first.</summary>
    public IReadOnlyList<StEvent> Events { get; init; } = Array.Empty<StEvent>();

    /// <summary>Counted total per product: product/pallet uuid/code → qty.</summary>
    public IReadOnlyDictionary<string, double> Counted { get; init; } =
        new Dictionary<string, double>();

    /// <summary>Counts per product made by the signed-in user only. Equals
    /// <see cref="Counted"/> when you are the only participant.</summary>
    public IReadOnlyDictionary<string, double> Mine { get; init; } =
        new Dictionary<string, double>();

    /// <summary>Zones of the session with product counts, for the wheel.</summary>
    public IReadOnlyList<StSlot> Slots { get; init; } = Array.Empty<StSlot>();

    /// <summary>The products in the scope; empty while loading.</summary>
    public IReadOnlyList<StProduct> ScopeProducts { get; init; } = Array.Empty<StProduct>();

    /// <summary>Scope products with nothing counted.</summary>
    public IReadOnlyList<StProduct> Remaining { get; init; } = Array.Empty<StProduct>();

    /// <summary>Rows of the discrepancy report; empty while loading.</summary>
    public IReadOnlyList<StDiscrepancy> Discrepancies { get; init; } = Array.Empty<StDiscrepancy>();

    /// <summary>Unknown codes with their counted totals.</summary>
    public IReadOnlyDictionary<string, double> Unknown { get; init; } =
        new Dictionary<string, double>();

    /// <summary>
    /// Expected qty per product. Empty while loading.
    /// </summary>
    public IReadOnlyDictionary<string, double> Expected { get; init; } =
        new Dictionary<string, double>();

    /// <summary>Known products by code/uuid → product.</summary>
    public IReadOnlyDictionary<string, StProduct> Products { get; init; } =
        new Dictionary<string, StProduct>();

    /// <summary>Number of unsubmitted events folded into this state.</summary>
    public int PendingOps { get; init; }

    /// <summary>The session can be posted.</summary>
    public bool CanPost { get; init; }

    /// <summary>The session can be opened for counting again.</summary>
    public bool CanReopen { get; init; }

    /// <summary>The session can be closed without posting.</summary>
    public bool CanCancel { get; init; }

    /// <summary>This session's report can be handed to a chosen user for a recount.</summary>
    public bool CanAssign { get; init; }

    /// <summary>The recount tasks issued for this session.</summary>
    public IReadOnlyList<RecountTask> RecountTasks { get; init; } = Array.Empty<RecountTask>();

    /// <summary>Product key → best-known supplier/company name.</summary>
    public IReadOnlyDictionary<string, string> Suppliers { get; init; } =
        new Dictionary<string, string>();

    /// <summary>On a submitted/closed session: how many changes a later event replaced.
    /// Shown as a light note, not a warning.</summary>
    public int LateAfterSubmit { get; init; }

    /// <summary>When the state was loaded, in ms, or null while loading.</summary>
    public long? LoadedAtMs { get; init; }

    /// <summary>Last server error, if any.</summary>
    public string ServerError { get; init; }

    /// <summary>The catalog for this session is available.</summary>
    public bool CatalogLoaded { get; init; }

    /// <summary>Discrepancies should be shown: always on a non-blind session, and on a
    /// blind one once <see cref="CanPost"/> is set.</summary>
    public bool DiscrepanciesVisible => !Blind || CanPost;

    /// <summary>Session finished (posted OR cancelled).</summary>
    public bool Closed => TsdSessionStatuses.IsClosed(Status);
}
