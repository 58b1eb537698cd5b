using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money;

/// <summary>
/// The POS receipt-history search model. Matches locally stored receipts against the
/// "#N | name | total" query, receipt number, the period buckets, and the extra filters.
/// Pure functions over data already fetched.
/// </summary>
public static partial class ReceiptSearch
{
    /// <summary>Locale-free enum id (lowercase name).</summary>
    public static string Id(this ReceiptPeriod p) => p.ToString().ToLowerInvariant();

    [GeneratedRegex(@"^\d+([.,]\d{1,2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex Amount();

    /// <summary>Whether the order's payment actually used <paramref name="mode"/> — by the recorded
    /// mode OR by any non-zero payment line carrying it (the multi-tender hall, split-card/split-cash).
    /// Empty → matches all.</summary>
    public static bool PaidWith(Receipt rc, string mode) =>
        mode.Length == 0 || rc.PayMethod == mode || rc.Payments.Any(p => p.Mode == mode && Math.Abs(p.Amount) > 0);

    /// <summary>
    /// Whether the order's table label stands for the typed hall/table — the same rule the
    /// receipt grid's tally applies: a digit-only query matches a <b>whole</b> number embedded
    /// in the label ("5" ↔ "Зал Место 5", and never "2" ↔ "Зал Место 25"). Left to the label
    /// scanners, a bare "5" floats "Место 5 (1 000 сум)" — whose TOTAL opens with 5 — above
    /// every actual #5 sale; the receipt's TABLE is what the query is about.
    /// </summary>
    public static bool TableMatches(string? label, string query)
    {
        var q = query.Trim().ToLowerInvariant();
        if (q.Length == 0) return true;
        var l = (label ?? "").Trim().ToLowerInvariant();
        if (l.Length == 0) return false;
        if (l == q) return true;
        // A digit-only query compares whole numbers pulled from the label: "5" hits "место 5" but
        // not "место 25".
        if (q.All(char.IsAsciiDigit))
            return Digits().Matches(l).Any(m => m.Value == q);
        // Any other query is a plain substring match on the lowercased label.
        return l.Contains(q, StringComparison.Ordinal);
    }

    [GeneratedRegex(@"\d+", RegexOptions.CultureInvariant)]
    private static partial Regex Digits();

    /// <summary>
    /// Whether the order discounted something, judged locally: an order discount, or a
    /// menu line paid for below its price (qty × unit price > line total).
    /// </summary>
    public static bool HasDiscount(Receipt rc) =>
        rc.Discount is { Amount: > 0 }
        || rc.Items.Any(i => Math.Abs(i.Qty * i.UnitPrice) - Math.Abs(i.LineTotal) > 0.005);

    /// <summary>The payment modes a set of receipts actually saw, plus the chosen one — so a
    /// historic mode the staff since let go of stays selectable in the filter list.</summary>
    public static IReadOnlyList<string> PayModes(IEnumerable<Receipt> list, string selected)
    {
        List<string> modes = ["cash", "card"];
        void Add(string? m)
        {
            // Keeps first-seen order with cash and card always first; duplicates and empty modes
            // are skipped.
            if (!string.IsNullOrEmpty(m) && !modes.Contains(m)) modes.Add(m);
        }
        foreach (var rc in list)
        {
            Add(rc.PayMethod);
            foreach (var p in rc.Payments) Add(p.Mode);
        }
        Add(selected);
        return modes;
    }

    /// <summary>Local-midnight boundary as UTC Unix-ms. A wall-clock hour skipped by a DST
    /// spring-forward rolls to the following valid instant (a real day can't start there).</summary>
    static long DayStart(DateOnly day, TimeZoneInfo zone)
    {
        var wall = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(wall)) wall = wall.AddHours(1);
        return new DateTimeOffset(wall, zone.GetUtcOffset(wall)).ToUnixTimeMilliseconds();
    }

    /// <summary>Day boundaries for the quick periods, as UTC Unix-ms [inclusive, exclusive).
    /// <paramref name="today"/> is in <paramref name="zone"/>. <see cref="ReceiptPeriod.All"/> and
    /// <see cref="ReceiptPeriod.Custom"/> → null (Custom is bounded by <see cref="CustomRange"/>).</summary>
    public static (long start, long end)? PeriodRange(ReceiptPeriod period, DateOnly today, TimeZoneInfo zone)
    {
        // Boundaries are computed from the shifted LOCAL DATE, not by stepping a Unix-ms instant —
        // a calendar day isn't always 24h: a DST change makes it 23/25h, so `today+1` minus 24h can
        // land mid-day and exclude a receipt, or on yesterday and double-count one. Each day's start
        // is local midnight → UTC Unix-ms.
        long Day(int shift) => DayStart(today.AddDays(shift), zone);
        return period switch
        {
            ReceiptPeriod.Today     => (Day(0), Day(1)),
            ReceiptPeriod.Yesterday => (Day(-1), Day(0)),
            ReceiptPeriod.Week      => (Day(-6), Day(1)),
            ReceiptPeriod.Month     => (Day(-29), Day(1)),
            _                       => null,
        };
    }

    /// <summary>
    /// Bounds for an explicit <c>From</c>/<c>To</c> range as UTC Unix-ms, in <paramref name="zone"/>
    /// (the venue's local date), [start inclusive, end exclusive): each property stands alone —
    /// From-only is open above, To-only is open below, an inverted pair is swapped — so a range
    /// with both null yields null.
    /// </summary>
    public static (long start, long end)? CustomRange(DateOnly? from, DateOnly? to, TimeZoneInfo zone)
    {
        if (from == null && to == null) return null;
        // Swaps an inverted pair so From after To still gives a forward range.
        var (lo, hi) = from != null && to != null && from.Value > to.Value
            ? (to, from)
            : (from, to);
        var start = lo == null ? long.MinValue : DayStart(lo.Value, zone);
        // The end is midnight after the last day, so the To date is included in full.
        var end = hi == null ? long.MaxValue : DayStart(hi.Value.AddDays(1), zone);
        return (start, end);
    }

    /// <summary>Whether a receipt passes every extra filter that is on.</summary>
    private static bool ExtraMatch(Receipt rc, ReceiptFilter f)
    {
        if (f.Pay.Length > 0 && !PaidWith(rc, f.Pay)) return false;
        if (!string.IsNullOrWhiteSpace(f.Table) && !TableMatches(rc.TableLabel, f.Table)) return false;
        // Item matches an id exactly or, from 2 characters on, a case-insensitive part of a line
        // name.
        var item = f.Item.Trim().ToLowerInvariant();
        if (item.Length > 0 && !rc.Items.Any(i => i.ItemId?.ToLowerInvariant() == item
                || (item.Length >= 2 && i.Name.Contains(item, StringComparison.OrdinalIgnoreCase))))
            return false;
        if (f.Discount && !HasDiscount(rc)) return false;
        // Non-digits are stripped on both sides, so "*1234" and "1234" filter the same.
        var last4 = new string(f.Last4.Where(char.IsAsciiDigit).ToArray());
        if (last4.Length == 0) return true;
        return new string((rc.Terminal?.Last4 ?? "").Where(char.IsAsciiDigit).ToArray())
            .EndsWith(last4, StringComparison.Ordinal);
    }

    /// <summary>Rank a receipt against the query: 0 for an exact receipt number, 1 for any other
    /// hit (number prefix, order number, cashier/operator name of ≥2 chars, exact total), or -1
    /// for no match. An empty query ranks 1.</summary>
    private static int MatchRank(Receipt rc, string raw)
    {
        // Leading "#" or "№" is dropped so "#12", "№12" and "12" all rank receipt 12 the same way.
        var q = raw.Trim().ToLowerInvariant().TrimStart('#', '№').Trim();
        if (q.Length == 0) return 1;
        // Number 0 marks an unnumbered receipt (a provisional refund); it never matches by number.
        var num = rc.Number != 0 ? rc.Number.ToString(CultureInfo.InvariantCulture) : "";
        if (num.Length > 0 && num == q) return 0;                    // exact number = top rank
        // A digit-only prefix ranks 1, not 0: "12" puts receipt 12 first and 120..129 after it.
        if (num.Length > 0 && q.All(char.IsAsciiDigit) && num.StartsWith(q, StringComparison.Ordinal)) return 1;
        var order = (rc.OrderNumber ?? "").ToLowerInvariant().TrimStart('#');
        if (order.Length > 0 && order.Contains(q, StringComparison.Ordinal)) return 1; // orderId
        // One-character queries skip names, or nearly every receipt would match on a single
        // letter.
        if (q.Length >= 2 && new[] { rc.Cashier.Name, rc.Audit?.Operator?.Name }
                .Any(n => n?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
            return 1;                                                // operator name
        // Amount accepts "1500", "1500.5" or "1500,50"; the comma becomes a dot before parsing,
        // and totals compare by magnitude within half a cent so refunds match too.
        if (Amount().IsMatch(q)
            && Math.Abs(Math.Abs(rc.Total) - double.Parse(q.Replace(',', '.'), CultureInfo.InvariantCulture)) < 0.005)
            return 1;                                                // exact total
        return -1;
    }

    /// <summary>Narrow a receipt list by period, extra filters and query; exact receipt-number
    /// hits come first, the other matches follow in list order.</summary>
    public static IReadOnlyList<Receipt> Filter(IReadOnlyList<Receipt> list, ReceiptFilter filter,
        DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var tz = zone ?? TimeZoneInfo.Local;
        var local = TimeZoneInfo.ConvertTime(now ?? DateTimeOffset.UtcNow, tz);
        // Today is taken in the venue zone, not UTC, so the period buckets follow the local
        // calendar.
        var today = DateOnly.FromDateTime(local.DateTime);
        var range = filter.Period == ReceiptPeriod.Custom
            ? CustomRange(filter.From, filter.To, tz)
            : PeriodRange(filter.Period, today, tz);
        var exact = new List<Receipt>();
        var rest = new List<Receipt>();
        foreach (var rc in list)
        {
            // With a date range on, a receipt whose IssuedAt does not parse is dropped; with no
            // range it is kept.
            if (range is { } r)
            {
                if (!DateTimeOffset.TryParse(rc.IssuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
                    continue;
                var ms = at.ToUnixTimeMilliseconds();
                if (ms < r.start || ms >= r.end) continue;
            }
            // Skips ExtraMatch when no extra filter is on; ExtraMatch checks each one separately
            // as well.
            if (filter.ExtraCount > 0 && !ExtraMatch(rc, filter)) continue;
            switch (MatchRank(rc, filter.Query))
            {
                case 0: exact.Add(rc); break;
                case 1: rest.Add(rc); break;
            }
        }
        // Returns rest unchanged when there are no exact hits, so no new list is built.
        if (exact.Count == 0) return rest;
        return [.. exact, .. rest];
    }

    /// <summary>The ordered period selector the receipts screen renders.</summary>
    public static IReadOnlyList<ReceiptPeriod> Periods { get; } =
    [
        ReceiptPeriod.All,
        ReceiptPeriod.Today,
        ReceiptPeriod.Yesterday,
        ReceiptPeriod.Week,
        ReceiptPeriod.Month,
        ReceiptPeriod.Custom,
    ];
}
