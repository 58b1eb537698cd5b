using Garvora.Pos.Money;

namespace Garvora.Pos.DaySummary;

// ── Day Summary — data records
// -----------------------------

/// <summary>Inputs for <see cref="DaySummaryService.Compute"/>.</summary>
/// <remarks>
/// <para>
/// The caller has already pulled the day's receipts and voids and concatenated them in
/// the chronological order they should aggregate in.
/// </para>
/// <para>
/// <paramref name="Now"/> is supplied so the call site decides which clock the
/// "day" cut is taken against — the service doesn't read <see cref="DateTimeOffset.Now"/>
/// itself, which keeps tests deterministic.
/// </para>
/// </remarks>
/// <param name="Receipts">Receipts AND voids, in chronological order.</param>
/// <param name="TimeZone">
/// IANA timezone name the day boundary and hour buckets are computed in.
/// </param>
/// <param name="Now">Current wall-clock instant; the "today" anchor.</param>
/// <param name="Scope">Personal vs team aggregation.</param>
/// <param name="ViewerSub">
/// Account the personal scope filters by: an explicit person, or null for the signed-in
/// account.
/// </param>
/// <param name="SessionSub">
/// The currently signed-in account's sub, or null when nobody is signed in.
/// Independent of <paramref name="ViewerSub"/>.
/// </param>
/// <param name="TopN">How many top items to keep. Defaults to <c>5</c>.</param>
public sealed record DaySummaryInput(
    IReadOnlyList<Receipt> Receipts,
    string TimeZone,
    DateTimeOffset Now,
    DaySummaryScope Scope,
    string? ViewerSub = null,
    string? SessionSub = null,
    int TopN = 5);

/// <summary>One hour of the day.</summary>
/// <param name="Hour">0–23 in the resolved timezone.</param>
/// <param name="Count">Receipt count that hour.</param>
/// <param name="Total">Receipt total that hour.</param>
public sealed record DaySummaryHour(int Hour, int Count, double Total);

/// <summary>One ranked item.</summary>
/// <param name="Key">Grouping key of the item.</param>
/// <param name="Name">Display name.</param>
/// <param name="Qty">Quantity sold.</param>
/// <param name="Total">Revenue generated.</param>
public sealed record DaySummaryTopItem(string Key, string Name, double Qty, double Total);

/// <summary>One row in the per-person breakdown.</summary>
/// <param name="Sub">Account sub of the person attributed.</param>
/// <param name="Name">Display name of the person.</param>
/// <param name="Services">Services bucket total.</param>
/// <param name="Goods">Goods bucket total.</param>
/// <param name="Till">Cash-method total.</param>
/// <param name="Total">Combined total.</param>
public sealed record DaySummaryStaffRow(
    string Sub,
    string Name,
    double Services,
    double Goods,
    double Till,
    double Total);

/// <summary>One headline tile (count + total).</summary>
/// <param name="Count">Receipt (or void) count.</param>
/// <param name="Total">Receipt (or void) total.</param>
public sealed record DaySummaryCount(int Count, double Total);
