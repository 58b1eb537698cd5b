using Garvora.Core.Models;

namespace Garvora.Orders.Shift;

/// <summary>
/// Per-shift order totals. "An order belongs to a shift when it was opened or last
/// touched during the shift": a session carried across a shift boundary but acted on
/// since the clock-in still counts.
/// </summary>
public sealed record ShiftTotals(int Orders = 0, int OpenTables = 0, int ClosedOrders = 0,
                                 double Revenue = 0, double Tips = 0, double AverageCheck = 0,
                                 bool MayBeIncomplete = false);

/// <summary>Pure shift-total aggregation.</summary>
public static class ShiftTotalsLogic
{
    public static ShiftTotals Compute(IEnumerable<OrderSummary> orders, string? mySub,
        DateTimeOffset periodStart, DateTimeOffset now)
    {
        // Without a signed-in waiter nothing can be attributed, so all totals are zero.
        if (string.IsNullOrWhiteSpace(mySub)) return new(0, 0, 0, 0, 0, 0);
        int count = 0, closed = 0;
        double revenue = 0, tips = 0;
        var open = new HashSet<string>();
        foreach (var o in orders)
        {
            if (o.WaiterSub != mySub) continue;
            // Status matching ignores case and surrounding whitespace.
            string st = o.Status.Trim().ToLowerInvariant();
            if (Excluded.Contains(st)) continue;
            bool isClosed = Closed.Contains(st);
            // Open tables are counted by distinct QR code, so several open orders on one table
            // count once; orders without a code each count by their id.
            if (!isClosed) open.Add(string.IsNullOrWhiteSpace(o.QrCode) ? "order:" + o.OrderId : o.QrCode!);
            DateTimeOffset? session = ShiftLogic.ParseInstant(o.SessionStart);
            // Without an UpdatedAt, the session start stands in as the last activity.
            DateTimeOffset? activity = ShiftLogic.ParseInstant(o.UpdatedAt) ?? session;
            // Example: a session opened before clock-in but updated after it still counts; an
            // order with neither time parseable never counts.
            bool touchedInShift = (session is { } s && s >= periodStart) || (activity is { } a && a >= periodStart);
            if (touchedInShift)
            {
                count++;
                // Revenue and tips come from closed orders only; open orders add to the count but
                // not to money.
                if (isClosed) { closed++; revenue += o.TotalAmount; tips += o.TipAmount; }
            }
        }
        // The average is over closed orders only, e.g. 3 closed orders totalling 90 give 30, and
        // zero closed orders give 0 instead of dividing by zero.
        return new(count, open.Count, closed, revenue, tips, closed > 0 ? revenue / closed : 0,
            now - periodStart > AggregateFinishedWindow);
    }

    /// <summary>
    /// The signed-in waiter's OWN usable orders → the shift reminder badge count. Cancelled/
    /// rejected/refunded/superseded rows are NOT usable orders and are not counted.
    /// </summary>
    public static int MyOpenOrders(IEnumerable<OrderSummary> orders, string? mySub)
    {
        if (string.IsNullOrWhiteSpace(mySub)) return 0;
        return orders.Count(o =>
        {
            string st = o.Status.Trim().ToLowerInvariant();
            return o.WaiterSub == mySub && !Closed.Contains(st) && !Excluded.Contains(st);
        });
    }

    private static readonly HashSet<string> Closed =
        new(StringComparer.Ordinal) { "paid", "completed" };
    private static readonly HashSet<string> Excluded =
        new(StringComparer.Ordinal) { "cancelled", "canceled", "rejected", "refunded", "superseded" };
    private static readonly TimeSpan AggregateFinishedWindow = TimeSpan.FromHours(24);
}

/// <summary>A displayable clock-action outcome.</summary>
public sealed record ClockMessage(string Text, ClockFix? Fix = null);
