using Garvora.Auth.Login;
using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Orders.Hall;

/// <summary>Outcome of scanning a table code against the orders.</summary>
public abstract record ScanResult
{
    public sealed record NoOrder(string Code, string? Name = null) : ScanResult;
    public sealed record Multiple(IReadOnlyList<OrderSummary> Orders) : ScanResult;
}

/// <summary>Framework-free table rules: table grouping, sorting, urgency, per-table guests, scan.</summary>
public static class TablesLogic
{
    /// <summary>Lexicographic compare that treats digit runs as whole numbers — so "9" < "12" and
    /// "T2" < "T10", while non-numeric parts compare as strings (case-insensitively). Equal numbers
    /// differing only in zero-padding ("02" vs "2") fall back to comparing their lengths.</summary>
    public static int NaturalCompare(string a, string b)
    {
        // Trimming first means leading or trailing spaces never affect order; an empty string
        // yields no tokens and sorts before any non-empty one.
        List<string> pa = Tokenize(a.Trim()), pb = Tokenize(b.Trim());
        int tieBreak = 0, n = Math.Min(pa.Count, pb.Count);
        for (int i = 0; i < n; i++)
        {
            string x = pa[i], y = pb[i];
            bool xd = char.IsDigit(x[0]), yd = char.IsDigit(y[0]);
            int c;
            if (xd && yd)
            {
                // Stripping zeros lets a shorter run mean a smaller number without parsing, so
                // runs of any length compare without overflow; "000" and "0" both become empty and
                // compare equal.
                string xs = x.TrimStart('0'), ys = y.TrimStart('0');
                // Compare by numeric value; equal values with different zero-padding are settled
                // by the tie-break below.
                c = xs.Length != ys.Length ? xs.Length.CompareTo(ys.Length) : string.CompareOrdinal(xs, ys);
            }
            // Numeric tokens sort before alphabetic ones ("T2" < "BAR").
            else if (xd) c = -1;
            else if (yd) c = 1;
            else c = string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return Math.Sign(c);
            // Only the first difference that compared equal is kept, so "02" vs "2" orders by
            // padding length without overriding a later real difference.
            if (tieBreak == 0) tieBreak = (xd && yd) ? x.Length.CompareTo(y.Length) : Math.Sign(string.CompareOrdinal(x, y));
        }
        // When all shared tokens tie, the string with fewer tokens sorts first ("T" < "T2"); the
        // tie-break applies only when token counts match.
        int cmp = pa.Count.CompareTo(pb.Count);
        return cmp == 0 ? tieBreak : cmp;
    }

    /// <summary>Split a string into digit-run / non-digit-run tokens.</summary>
    private static List<string> Tokenize(string s)
    {
        var tokens = new List<string>();
        if (s.Length == 0) return tokens;
        var sb = new System.Text.StringBuilder();
        // Tokens alternate strictly between digit and non-digit runs, so a token's first character
        // decides its kind; e.g. "T10b" becomes "T", "10", "b".
        bool inDigit = char.IsDigit(s[0]);
        foreach (char ch in s)
        {
            if (char.IsDigit(ch) != inDigit)
            {
                tokens.Add(sb.ToString());
                sb.Clear();
                inDigit = char.IsDigit(ch);
            }
            sb.Append(ch);
        }
        tokens.Add(sb.ToString());
        return tokens;
    }

    /// <summary>Items already ready to take away on one order.</summary>
    public static int ReadyItemCount(OrderSummary o) =>
        o.ItemIds.Count(r => r.S == "ready");

    /// <summary>The most urgent status among the orders (by <see cref="StatusUrgency"/>), or null when there are none.</summary>
    public static string? MostUrgentOrderStatus(IReadOnlyList<OrderSummary> orders)
    {
        if (orders.Count == 0) return null;
        // A blank status counts as "new", the same default used when filtering closed orders, so
        // an unset order still ranks as open.
        IEnumerable<string> statuses = orders.Select(o => string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status!);
        string mostUrgent = statuses.MinBy(s =>
        {
            int i = Array.IndexOf(StatusUrgency, s);
            // Statuses missing from the list rank after every listed one; MinBy keeps the first of
            // equal ranks, so input order decides among unknown statuses.
            return i >= 0 ? i : StatusUrgency.Length;
        })!;
        return mostUrgent;
    }

    /// <summary>
    /// Array order is the urgency order: lower index means more urgent.
    /// </summary>
    private static readonly string[] StatusUrgency =
    {
        "awaiting_pickup", "new", "placed", "pending",
        "in_progress", "completed",
    };

    /// <summary>Urgency rank of a table: waiter call, then ready items, then open orders, then none.</summary>
    public static int TableUrgencyRank(TableView t)
    {
        if (t.Orders.Any(o => o.WaiterCallActive)) return 0;
        if (t.ReadyCount > 0) return 1;
        return t.Orders.Count > 0 ? 2 : 3;
    }

    /// <summary>
    /// Assigned tables come first, then by urgency, then by natural name; the ordinal code id is
    /// the final key so tables with equal names still sort in a stable, repeatable way.
    /// </summary>
    public static IReadOnlyList<TableView> SortTables(IEnumerable<TableView> tables) =>
        tables.OrderBy(t => t.Mine ? 0 : 1)
            .ThenBy(TableUrgencyRank)
            .ThenBy(t => t.Name, Comparer<string>.Create(NaturalCompare))
            .ThenBy(t => t.CodeId, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Orders without a table code are dropped. Within a table, orders go by session start, else
    /// update time, compared ordinally as strings, then by order number.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<OrderSummary>> GroupOrdersByTable(IEnumerable<OrderSummary> orders) =>
        orders.Where(o => !string.IsNullOrWhiteSpace(o.QrCode))
            .GroupBy(o => o.QrCode!)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<OrderSummary>)g.OrderBy(o => o.SessionStart ?? o.UpdatedAt ?? "", StringComparer.Ordinal)
                    .ThenBy(o => o.OrderNumber).ToList());

    /// <summary>What tapping a table does.</summary>
    public static TableTapAction TapAction(TableView t) => t.Orders.Count switch
    {
        0 => new TableTapAction.NewOrder(),
        1 => new TableTapAction.Open(t.Orders[0]),
        _ => new TableTapAction.Choose(t.Orders),
    };

    /// <summary>Largest of the guest counts the customers entered (each order carries the full headcount,
    /// not a split) — or null when none have.</summary>
    public static int? TableGuests(IEnumerable<OrderSummary> orders)
    {
        // Only positive counts are considered, so zero or missing entries are ignored; two orders with
        // 4 and 2 give 4, and orders with none give null rather than 0.
        var counts = orders.Select(o => o.Guests).Where(g => g is > 0).Select(g => g!.Value).ToList();
        return counts.Count == 0 ? null : counts.Max();
    }

    /// <summary>Client table codes, optionally limited to one location — name + uuid + charge config.</summary>
    public static IReadOnlyList<TableCode> ParseTableCodes(IReadOnlyDictionary<string, CodeEntry> map, string? locationId) =>
        map.Where(kv => (kv.Value.Type == "Client" || kv.Value.Type == null) && !string.IsNullOrWhiteSpace(kv.Value.Name))
            .Where(kv => locationId == null || kv.Value.LocationId == locationId)
            .Select(kv => new TableCode(kv.Key, kv.Value.Name!, kv.Value.LocationId ?? "",
                kv.Value.ServiceFeeEnabled ?? false, kv.Value.ServiceFeeType ?? "percentage", kv.Value.ServiceFeeValue ?? 0.0))
            .OrderBy(c => c.Name, StringComparer.Ordinal).ToList();

    /// <summary>The table codes assigned to a waiter's sub.</summary>
    public static IReadOnlySet<string> MyTableCodeIds(TableWaitersFile waiters, string? sub) =>
        sub is null
            ? new HashSet<string>()
            : waiters.Assignments.Where(kv => kv.Value.Sub == sub).Select(kv => kv.Key).ToHashSet();

    /// <summary>Every known table for the screen: locations' table codes plus any table id that only
    /// appears on an order (defensive), grouped, flagged <c>mine</c>, urgency-sorted.</summary>
    public static IReadOnlyList<TableView> BuildTables(
        IEnumerable<OrderSummary> orders,
        IReadOnlyList<TableCode> codes,
        string? locationFilter,
        IReadOnlySet<string> mine)
    {
        // Closed orders are removed before grouping, so a table whose orders are all closed gets
        // no entry and shows with an empty list.
        var active = GroupOrdersByTable(orders.Where(o => !OrderStatuses.Closed.Contains(string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status!))
            .Where(o => locationFilter == null || o.LocationId == locationFilter));
        var scoped = codes.Where(c => locationFilter == null || c.LocationId == locationFilter).ToList();
        var known = scoped.Select(c =>
            new TableView(c.Id, c.Name, c.LocationId, active.GetValueOrDefault(c.Id) ?? Array.Empty<OrderSummary>(), mine.Contains(c.Id)));
        var knownIds = scoped.Select(c => c.Id).ToHashSet();
        // Tables seen only on orders take their name from the first non-blank order table name,
        // else the code itself; the location comes from the earliest order.
        var extra = active.Where(kv => !knownIds.Contains(kv.Key)).Select(kv => new TableView(
            kv.Key, kv.Value.Select(o => o.QrCodeName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? kv.Key,
            kv.Value[0].LocationId, kv.Value, mine.Contains(kv.Key)));
        return SortTables(known.Concat(extra));
    }

    /// <summary>Resolve a scanned/typed table code to an order: found exactly one → open it;
    /// several → let the user choose; none → new-order hand-off.</summary>
    public static (OrderSummary? Open, ScanResult? Failure) ResolveScan(
        string code, IEnumerable<OrderSummary> orders, string? locationFilter, IReadOnlyList<TableCode> codes)
    {
        // The raw scan is reduced to a code first; an empty result gives neither an order nor a
        // failure, so the caller does nothing.
        string norm = CodeExtract.Code(code);
        if (norm.Length == 0) return (null, null);
        var hits = orders.Where(o =>
            string.Equals(o.QrCode, norm, StringComparison.OrdinalIgnoreCase)
            && !OrderStatuses.Closed.Contains(string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status!)
            && (locationFilter == null || o.LocationId == locationFilter)).ToList();
        return hits.Count switch
        {
            0 => (null, new ScanResult.NoOrder(norm, codes.FirstOrDefault(c => string.Equals(c.Id, norm, StringComparison.OrdinalIgnoreCase))?.Name)),
            1 => (hits[0], null),
            _ => (null, new ScanResult.Multiple(hits)),
        };
    }
}
