using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garvora.Business.Analytics;

/// <summary>
/// Pure math over FinanceFacts — no data-source wiring, fully testable. Mirrors the
/// desktop's FinancePage.computeSummary: currency buckets instead of a naive UAH sum
/// (final tables mix UAH/USD/EUR), refunds subtracted from revenue, COGS sums purchase
/// TOTALS (not ingredient costs, which sit at the level of a base unit of mg/ml/pcs and
/// overstate by 1000×).
///
/// Period math is LOCAL calendar (DateOnly), never TZ-shifted: an order booked at 23:30
/// on the 31st stays on the 31st when you view it on a device in another zone.
/// </summary>
public static partial class FinanceMath
{
    /// <summary>Bucket for an explicit pick of "no waiter recorded" — an orders/turnover
    /// toggle that names this value shows only orders nobody served (cashier-rung).</summary>
    public const string StaffNone = "__none__";

    public enum Period { Today, D7, D30, D90, M12 }

    /// Resolved window. Hourly = single-day window rendered per hour (Today).
    /// Months non-null = calendar-month buckets (12m); otherwise day buckets.
    /// Prev = equal window immediately before From..To (empty strings = no comparison).
    public sealed record Range(
        string From, string To,
        IReadOnlyList<string>? Months,
        string PrevFrom, string PrevTo,
        bool Hourly = false);

    /// <summary>One series slot (hour, day or month) and the revenue booked in it.</summary>
    public sealed record Bucket(string Key, double Value);

    /// <summary>One share-of-whole slice: revenue by channel/payment, OR units sold for a
    /// dish (Value), with the order count behind it.</summary>
    public sealed record Share(string Key, double Value, double Count);

    public sealed record Summary
    {
        public IReadOnlyDictionary<string, double> RevenueByCurrency { get; init; } = Empty;
        public double Revenue { get; init; }
        public int Orders { get; init; }
        public IReadOnlyDictionary<string, double> AvgCheckByCurrency { get; init; } = Empty;
        public int CancelledCount { get; init; }
        public IReadOnlyDictionary<string, double> CancelledByCurrency { get; init; } = Empty;
        /// Refunds off in-range orders — subtracted from Revenue.
        public IReadOnlyDictionary<string, double> RefundsByCurrency { get; init; } = Empty;
        public IReadOnlyDictionary<string, double> TipsByCurrency { get; init; } = Empty;
        public IReadOnlyDictionary<string, double> DeliveryByCurrency { get; init; } = Empty;
        /// Desktop listed VAT but never showed it — we show it.
        public IReadOnlyDictionary<string, double> TaxByCurrency { get; init; } = Empty;
        public IReadOnlyDictionary<string, double> PurchasesByCurrency { get; init; } = Empty;
        /// Revenue minus purchases per currency.
        public IReadOnlyDictionary<string, double> GrossByCurrency { get; init; } = Empty;
        /// null when revenue ≤ 0. Honest: ignores UAH↔USD↔EUR FX (desktop does too).
        public double? FoodCostPct { get; init; }
        /// null when the previous window has no revenue.
        public double? RevenueDeltaPct { get; init; }
        public int PrevOrders { get; init; }
        public IReadOnlyList<Bucket> Series { get; init; } = System.Array.Empty<Bucket>();
        public IReadOnlyList<Share> Channels { get; init; } = System.Array.Empty<Share>();
        public IReadOnlyList<Share> Payments { get; init; } = System.Array.Empty<Share>();
        public IReadOnlyList<Share> TopDishes { get; init; } = System.Array.Empty<Share>();
        /// Money off per currency.
        public IReadOnlyDictionary<string, double> DiscountsByCurrency { get; init; } = Empty;
        public int DiscountedOrders { get; init; }
        /// Discount / (revenue + discounts), %.
        public double? DiscountPct { get; init; }
        /// Service charges per currency — already part of the order totals.
        public IReadOnlyDictionary<string, double> ServiceByCurrency { get; init; } = Empty;
        public int ServiceOrders { get; init; }
        public IReadOnlyList<StaffRow> Staff { get; init; } = System.Array.Empty<StaffRow>();
    }

    /// One waiter's orders and revenue for the period; tips are deliberately left out.
    public sealed record StaffRow(string Sub, string Name, int Orders, double Revenue)
    {
        public double AvgCheck => Orders > 0 ? Revenue / Orders : 0;
    }

    private static readonly IReadOnlyDictionary<string, double> Empty =
        new Dictionary<string, double>();

    public static string Code(this Period p) => p switch
    {
        Period.Today => "today",
        Period.D7 => "7d",
        Period.D30 => "30d",
        Period.D90 => "90d",
        _ => "12m",
    };

    public static Range PeriodRange(Period period, DateOnly today)
    {
        if (period == Period.Today)
        {
            // Today has no previous window, so Summarize skips the prior-period query and
            // RevenueDeltaPct comes out null.
            return new Range(Iso(today), Iso(today), null, "", "", Hourly: true);
        }
        if (period == Period.M12)
        {
            // Month buckets start on the 1st of the current month and step back, so the partial
            // current month is the last bucket.
            var first = new DateOnly(today.Year, today.Month, 1);
            // Oldest month comes first. For 2026-03-15 this gives 2025-04 … 2026-03, and the range
            // runs from 2025-04-01 to 2026-03-15.
            var months = Enumerable.Range(0, 12)
                .Select(i => first.AddMonths(i - 11))
                .Select(d => $"{d.Year:D4}-{d.Month:D2}")
                .ToList();
            // M12 has no previous window: PrevFrom is empty, so there is no delta.
            return new Range(months[0] + "-01", Iso(today), months, "", "");
        }
        var span = period switch
        {
            Period.D7 => 7,
            Period.D30 => 30,
            _ => 90,
        };
        // The window includes today, so it covers span days. For D7 on 2026-03-15, From is
        // 2026-03-09.
        var from = today.AddDays(-(span - 1));
        // The previous window has the same length and ends the day before From. D7 on 2026-03-15
        // gives 2026-03-02..2026-03-08.
        return new Range(Iso(from), Iso(today), null, Iso(today.AddDays(-(2 * span - 1))), Iso(today.AddDays(-span)));
    }

    /// <summary>Culture-independent yyyy-MM-dd — DateOnly.ToString() alone is NOT
    /// portable (a "d" format renders 31.12.2026 on a UA machine), and the date filter
    /// does string comparison against these bounds.</summary>
    public static string Iso(DateOnly d)
        => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <param name="locationFilter">Empty = all branches; desktop branches==null sums everything,
    ///   same as desktop's branches chip.</param>
    /// <param name="currencyOf">The RESOLVED currency for a location id.</param>
    public static Summary Summarize(FinanceFacts facts, Range range, System.Func<string, string> currencyOf, string locationFilter = "")
    {
        // Ordinal string comparison orders dates correctly only when both sides are zero-padded
        // yyyy-MM-dd. Both bounds are inclusive.
        bool inRange(string date) => CompareDate(date, range.From) >= 0 && CompareDate(date, range.To) <= 0;
        bool inLoc(string locationId) => locationFilter.Length == 0 || locationId == locationFilter;

        var cur = facts.Orders.Where(o => inLoc(o.LocationId) && inRange(o.Date)).ToList();
        // An empty PrevFrom means no comparison. The prior window still honours the location
        // filter.
        var prev = range.PrevFrom.Length == 0
            ? new List<OrderFact>()
            : facts.Orders.Where(o => inLoc(o.LocationId)
                && CompareDate(o.Date, range.PrevFrom) >= 0
                && CompareDate(o.Date, range.PrevTo) <= 0).ToList();

        // Ordered dictionaries keep currencies in first-seen order, so the output order follows
        // the order of the facts.
        var revenue = new OrderedDictionary<string, double>();
        var checks = new OrderedDictionary<string, (double Sum, int Count)>();
        var cancelled = new OrderedDictionary<string, double>();
        var tips = new OrderedDictionary<string, double>();
        var delivery = new OrderedDictionary<string, double>();
        var tax = new OrderedDictionary<string, double>();
        var discounts = new OrderedDictionary<string, double>();
        var service = new OrderedDictionary<string, double>();
        double revenueTotal = 0, discountTotal = 0, grossTotal = 0;
        int count = 0, cancelledCount = 0, discounted = 0, serviceOrders = 0;

        foreach (var o in cur)
        {
            // Every per-currency figure below keys on the location's resolved currency, not on
            // anything stored on the order.
            var ccy = currencyOf(o.LocationId);
            // Cancellation is checked before the zero-total guard, so a cancelled order is counted
            // even with a zero total. It adds its GrossTotal, not its Total.
            if (o.Cancelled)
            {
                cancelledCount++;
                Add(cancelled, ccy, o.GrossTotal);
                continue;
            }
            // An order that is not cancelled but has a total of zero or less is left out of
            // counts, sums, series and breakdowns alike.
            if (o.Total <= 0)
            {
                continue; // deleted draft — stored for sync replay, excluded from all aggregates
            }
            // count and revenueTotal sum across currencies with no conversion. Only the ByCurrency
            // maps keep currencies apart.
            count++;
            revenueTotal += o.Total;
            Add(revenue, ccy, o.Total);
            // Sum and count are kept per currency, so the average check never mixes currencies. A
            // currency entry exists only once it has at least one order.
            var check = checks.TryGetValue(ccy, out var pc) ? pc : (0d, 0);
            checks[ccy] = (check.Item1 + o.Total, check.Item2 + 1);
            if (o.DeliveryFee > 0)
            {
                Add(delivery, ccy, o.DeliveryFee);
            }
            if (o.Tip > 0)
            {
                Add(tips, ccy, o.Tip);
            }
            // VAT is already included in the total, so this is a share, never
            // something to add on top.
            if (o.Tax > 0)
            {
                Add(tax, ccy, o.Tax);
            }
            // Already baked into the total — pure cost attribution, not extra revenue.
            if (o.ServiceCharge > 0)
            {
                Add(service, ccy, o.ServiceCharge);
                serviceOrders++;
            }
            // A staff meal is "free" but not a discount — desktop's SQL keeps type != 'staff_meal'.
            if (o.Type != "staff_meal")
            {
                // Every non-staff-meal order adds to this denominator, discounted or not. A 90
                // order with a 10 discount adds 100.
                grossTotal += o.Total + o.Discount;
                if (o.Discount > 0)
                {
                    Add(discounts, ccy, o.Discount);
                    discountTotal += o.Discount;
                    discounted++;
                }
            }
        }

        // Refunds come off the summary revenue only, not the chart series.
        var refunds = new OrderedDictionary<string, double>();
        double refundTotal = 0;
        // A refund is selected by its own Date and location, not by looking up the order it
        // belongs to.
        foreach (var r in facts.Refunds)
        {
            if (inLoc(r.LocationId) && inRange(r.Date))
            {
                Add(refunds, currencyOf(r.LocationId), r.Amount);
                refundTotal += r.Amount;
            }
        }
        // A refund whose currency had no revenue creates a new entry with a negative value.
        foreach (var (k, v) in refunds)
        {
            Add(revenue, k, -v);
        }
        // The total drops by the refund amount, so Revenue can be zero or negative when refunds
        // exceed sales.
        revenueTotal -= refundTotal;

        var avgCheck = new OrderedDictionary<string, double>();
        foreach (var (k, (sum, n)) in checks)
        {
            // n is at least 1 here, so this never divides by zero.
            avgCheck[k] = sum / n;
        }
        var purchases = new OrderedDictionary<string, double>();
        double purchaseTotal = 0;
        // Purchases use their own Date and location. Their Total is taken as-is, per currency.
        foreach (var p in facts.Purchases)
        {
            if (inLoc(p.LocationId) && inRange(p.Date))
            {
                Add(purchases, currencyOf(p.LocationId), p.Total);
                purchaseTotal += p.Total;
            }
        }

        var gross = new OrderedDictionary<string, double>();
        // Gross starts from revenue after refunds. A currency that appears only in purchases ends
        // up with a negative gross.
        foreach (var (k, v) in revenue)
        {
            gross[k] = v;
        }
        foreach (var (k, v) in purchases)
        {
            Add(gross, k, -v);
        }

        // The comparison base is non-cancelled order totals only. Refunds are not subtracted here,
        // unlike revenueTotal.
        double previous = prev.Sum(o => o.Cancelled ? 0 : o.Total);
        // This uses the same order filter as the current window's Orders count.
        int prevOrders = prev.Count(o => !o.Cancelled && o.Total > 0);

        return new Summary
        {
            RevenueByCurrency = revenue,
            Revenue = revenueTotal,
            Orders = count,
            AvgCheckByCurrency = avgCheck,
            CancelledCount = cancelledCount,
            CancelledByCurrency = cancelled,
            RefundsByCurrency = refunds,
            TipsByCurrency = tips,
            DeliveryByCurrency = delivery,
            TaxByCurrency = tax,
            PurchasesByCurrency = purchases,
            GrossByCurrency = gross,
            FoodCostPct = revenueTotal > 0 ? purchaseTotal / revenueTotal * 100 : null,
            RevenueDeltaPct = previous > 0 ? (revenueTotal - previous) / previous * 100 : null,
            PrevOrders = prevOrders,
            Series = Series(cur, range),
            Channels = Channels(cur),
            Payments = Payments(cur),
            TopDishes = TopDishes(cur, facts.Items),
            DiscountsByCurrency = discounts,
            DiscountedOrders = discounted,
            DiscountPct = grossTotal > 0 ? discountTotal / grossTotal * 100 : null,
            ServiceByCurrency = service,
            ServiceOrders = serviceOrders,
            Staff = Staff(cur),
        };
    }

    /// Per-waiter orders+revenue for the period. Grouped on one key: the account id when the
    /// branch tags it, else the display name. Names are copied at sale, so a rename never
    /// splits a person.
    private static List<StaffRow> Staff(List<OrderFact> orders, int limit = 10)
    {
        var by = new OrderedDictionary<string, StaffRow>();
        foreach (var o in orders)
        {
            if (o.Cancelled || o.Total <= 0)
            {
                continue;
            }
            // The key is tried in order: account id, then display name, then StaffNone. Orders
            // without either identity therefore share one row.
            var key = o.WaiterSub.Length > 0 ? o.WaiterSub
                : o.WaiterName.Length > 0 ? o.WaiterName : StaffNone;
            // The row's Name is the first non-empty name seen under that key. A later differing
            // name does not replace it.
            var prior = by.TryGetValue(key, out var p) ? p : new StaffRow(key, o.WaiterName, 0, 0);
            by[key] = prior with
            {
                Name = prior.Name.Length > 0 ? prior.Name : o.WaiterName,
                Orders = prior.Orders + 1,
                Revenue = prior.Revenue + o.Total,
            };
        }
        // One bucket = nobody recorded a waiter (pre-staff data, or a quick-sale) — a list
        // of a single anonymous row has nothing to say, so the section stays hidden.
        if (by.Keys.All(k => k == StaffNone))
        {
            return new List<StaffRow>();
        }
        // The top 10 by revenue are returned. Ties keep insertion order, because OrderByDescending
        // is stable.
        return by.Values.OrderByDescending(r => r.Revenue).Take(limit).ToList();
    }

    /// Hour buckets for a single-day range, otherwise day buckets in range (missing days = 0)
    /// or month buckets.
    private static List<Bucket> Series(List<OrderFact> orders, Range range)
    {
        var day = new OrderedDictionary<string, double>();
        if (range.Hourly)
        {
            // hourly — a single day's revenue in one bar is useless on the chart,
            // so the series is always the 24 hour slots.
            for (var h = 0; h < 24; h++)
            {
                // Keys are two-digit strings "00".."23", so the buckets stay in clock order.
                day[$"{h:D2}"] = 0;
            }
            foreach (var o in orders)
            {
                if (o.Cancelled || o.Total <= 0)
                {
                    continue;
                }
                // An order whose Hour is outside 0–23 still counts toward Summary revenue but
                // appears in no hour bucket.
                if (o.Hour is >= 0 and <= 23)
                {
                    day[$"{o.Hour:D2}"] += o.Total;
                }
            }
        }
        else if (range.Months != null)
        {
            foreach (var m in range.Months)
            {
                day[m] = 0;
            }
            foreach (var o in orders)
            {
                if (o.Cancelled || o.Total <= 0)
                {
                    continue;
                }
                // The first 7 characters of a yyyy-MM-dd date give the yyyy-MM month key. Dates
                // outside the 12 prepared months are dropped.
                var key = o.Date.Length >= 7 ? o.Date[..7] : o.Date;
                if (day.ContainsKey(key))
                {
                    day[key] += o.Total;
                }
            }
        }
        else
        {
            // The bounds are produced by Iso, so an exact invariant parse matches them. Any other
            // format would throw.
            var from = DateOnly.ParseExact(range.From, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var to = DateOnly.ParseExact(range.To, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Both ends are inclusive, so D7 yields exactly 7 buckets, with zero for days that
            // have no sales.
            for (var d = from; d <= to; d = d.AddDays(1))
            {
                day[Iso(d)] = 0;
            }
            foreach (var o in orders)
            {
                if (o.Cancelled || o.Total <= 0 || !day.ContainsKey(o.Date))
                {
                    continue;
                }
                day[o.Date] += o.Total;
            }
        }
        return day.Select(kv => new Bucket(kv.Key, kv.Value)).ToList();
    }

    /// Revenue share per channel — desktop has no order-type breakdown at all, so this is
    /// new. External marketplaces keep their own names.
    private static List<Share> Channels(List<OrderFact> orders)
    {
        var by = new OrderedDictionary<string, (double Value, int Count)>();
        foreach (var o in orders)
        {
            if (o.Cancelled || o.Total <= 0)
            {
                continue;
            }
            // Source wins over Type, so a marketplace delivery is counted under the marketplace,
            // not under "delivery". An empty Type counts as dine-in.
            var key = o.Source == "glovo" ? "glovo"
                : o.Source == "wolt" ? "wolt"
                : o.Type == "delivery" ? "delivery"
                : o.Type == "pickup" ? "pickup"
                : o.Type is "dine-in" or "" ? "dine-in"
                : "other";
            var prior = by.TryGetValue(key, out var p) ? p : (0d, 0);
            by[key] = (prior.Item1 + o.Total, prior.Item2 + 1);
        }
        // Shares are sorted by revenue, largest first. Count is the number of orders behind each
        // share.
        return by.Select(kv => new Share(kv.Key, kv.Value.Value, kv.Value.Count))
            .OrderByDescending(s => s.Value).ToList();
    }

    /// Payment split — cash vs card, plus the external marketplaces which arrive as their
    /// own "methods"; desktop has no breakdown. Empty/unrecognised method stays visible as
    /// its own bucket rather than being guessed at.
    private static List<Share> Payments(List<OrderFact> orders)
    {
        var by = new OrderedDictionary<string, (double Value, int Count)>();
        foreach (var o in orders)
        {
            if (o.Cancelled || o.Total <= 0)
            {
                continue;
            }
            // The raw method string is the key, so differently spelled methods become separate
            // buckets.
            var key = o.Payment.Length == 0 ? "unknown" : o.Payment;
            var prior = by.TryGetValue(key, out var p) ? p : (0d, 0);
            by[key] = (prior.Item1 + o.Total, prior.Item2 + 1);
        }
        return by.Select(kv => new Share(kv.Key, kv.Value.Value, kv.Value.Count))
            .OrderByDescending(s => s.Value).ToList();
    }

    /// Revenue and units sold by dish, over the orders that count toward revenue.
    private static List<Share> TopDishes(List<OrderFact> orders, IReadOnlyList<OrderItemFact> items, int limit = 10)
    {
        // Items count only if their order passed the same filter as revenue, matched ordinally by
        // order id.
        var keep = orders.Where(o => !o.Cancelled && o.Total > 0).Select(o => o.Id).ToHashSet(System.StringComparer.Ordinal);
        var by = new OrderedDictionary<string, (string Name, double Qty, double Value)>();
        foreach (var it in items)
        {
            if (!keep.Contains(it.OrderId))
            {
                continue;
            }
            // Items are grouped by ItemId, not by name. The first non-empty name is kept as the
            // label.
            var prior = by.TryGetValue(it.ItemId, out var p) ? p : (it.Name, 0d, 0d);
            by[it.ItemId] = (prior.Name.Length > 0 ? prior.Name : it.Name, prior.Item2 + it.Qty, prior.Item3 + it.Total);
        }
        // Here Value is the summed item Total and Count is the summed Qty. Only the top 10 by
        // Value are kept.
        return by.Values.Select(v => new Share(v.Name, v.Value, v.Qty))
            .OrderByDescending(s => s.Value).Take(limit).ToList();
    }

    private static void Add(OrderedDictionary<string, double> m, string key, double v)
    {
        // A missing key starts from 0, so the first Add sets the value and later ones accumulate.
        // A negative v subtracts.
        m[key] = (m.TryGetValue(key, out var x) ? x : 0) + v;
    }

    private static int CompareDate(string a, string b) => string.CompareOrdinal(a, b);
}
