/*
 * Builds the stop-list screen data. Rows flattens categories into one row per distinct item id.
 * Split filters those rows by name and separates stopped from available items. PosStopListUi
 * tracks whether the dialog is open, which item is being toggled and the last error.
 */
using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

public sealed record PosStopRow(CdnMenuItem Item, string CategoryId)
{
    public bool Stopped => Item.Stoplist;
}

public static class PosStopList
{
    public const int Shown = 60;
    public static IReadOnlyList<PosStopRow> Rows(IReadOnlyList<CdnCategory> categories)
    {
        // An item listed in several categories keeps only its first category, and items with an
        // empty id are dropped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return categories.SelectMany(c => c.Items.Select(i => new PosStopRow(i, c.Id)))
            .Where(r => r.Item.Id.Length > 0 && seen.Add(r.Item.Id)).ToList();
    }

        public static IReadOnlyList<PosStopRow> Filter(IReadOnlyList<PosStopRow> rows, string query)
    {
        var q = query.Trim();
        // A blank query returns the given list itself; otherwise matching is a case-insensitive
        // substring test in the current culture.
        return q.Length == 0 ? rows : rows.Where(r => r.Item.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    /// Остановленные — все; доступные без поиска — не больше [Shown].
            public static (IReadOnlyList<PosStopRow> Stopped, IReadOnlyList<PosStopRow> Available) Split(
        IReadOnlyList<PosStopRow> rows, string query)
    {
        var filtered = Filter(rows, query);
        var available = filtered.Where(r => !r.Stopped);
        // The Shown cap applies only with a blank query, so a search can list every available
        // match.
        return (filtered.Where(r => r.Stopped).ToList(),
            (string.IsNullOrWhiteSpace(query) ? available.Take(Shown) : available).ToList());
    }
}

public sealed record PosStopListUi(
    bool Open = false,
    string? BusyItemId = null,
    string? Error = null)
{
    public PosStopListUi Opened() => this with { Open = true, Error = null };
    public PosStopListUi Closed() => this with { Open = false, Error = null };

    public PosStopListUi Started(string itemId) => this with { BusyItemId = itemId, Error = null };

    /// Окно закрыто — чистое состояние и ошибка наружу; открыто — ошибка остаётся в окне.
    public (PosStopListUi State, string? Emit) Finished(string? error)
        => Open
            ? (this with { BusyItemId = null, Error = error }, null)
            : (new PosStopListUi(), error);
}
