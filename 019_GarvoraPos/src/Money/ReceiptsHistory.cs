using System.Globalization;
using Garvora.Pos.Utils;

namespace Garvora.Pos.Money;

/// <summary>POS-side reader for the shared receipt read model. Every method runs its queries on the
/// opened source; the source belongs to the caller. Call sites that surface a failure state
/// look on <see cref="IReceiptsDb"/> — the only thing this boundary knows about connection health.</summary>
public sealed class ReceiptsHistory : IDisposable
{
    /// <summary>The largest page any query reads at once; a larger request is clamped down to this.</summary>
    public const int MaxPageSize = 200;

    /// <summary>The default page size.</summary>
    public const int DefaultPageSize = 100;

    /// <summary>How many rows the filter reads per batch when it has to go through the catalog; the
    /// caller's page size is ignored there, because rows the filter rejects do not count against it.</summary>
    private const int FilterBatch = 500;

    private readonly IReceiptsDb _db;
    private readonly bool _owns;
    private ReceiptSchema? _schema;

    internal ReceiptsHistory(IReceiptsDb db, string locationId, bool owns = true)
    {
        _db = db;
        _owns = owns;
        LocationId = locationId;
    }

    /// <summary>A read over an already opened source; the caller keeps owning (and closing) it.</summary>
    public static ReceiptsHistory Over(IReceiptsDb db, string locationId) => new(db, locationId, owns: false);

    /// <summary>The location stamped on every receipt read.</summary>
    public string LocationId { get; }

    /// <summary>The opened source, for the caller's connection-health checks. Not for issuing queries.</summary>
    internal IReceiptsDb Db => _db;

    /// <summary>
    /// The schema is probed on first use and then reused for this instance's lifetime.
    /// </summary>
    private ReceiptSchema Schema => _schema ??= ReceiptSchema.Probe(_db);

    /// <summary>The number of receipts on record; 0 when the source cannot be read.</summary>
    public int Count()
    {
        var rows = _db.Rows("SELECT COUNT(*) FROM receipts");
        // A null or empty result gives 0 rather than an error.
        return rows is { Count: >= 1 } ? ReceiptSchema.Int(rows[0], 0) : 0;
    }

    /// <summary>One page of sale summaries, newest first, strictly after <paramref name="after"/> and
    /// matching <paramref name="filter"/>. Pair every page with the filter it was read for; reset the
    /// cursor whenever the filter changes.</summary>
    /// <param name="filter">The consumer filter; an inactive one matches every sale.</param>
    /// <param name="after">The last receipt of the previous page; null reads the newest page. A cursor
    /// left by another filter is discarded rather than trusted.</param>
    /// <param name="limit">How many summaries to return, at most <see cref="MaxPageSize"/>.</param>
    /// <param name="now">The instant relative filter presets count back from; null reads the clock.</param>
    public ReceiptPage QueryPage(ReceiptFilter filter, ReceiptPageCursor? after = null, int limit = DefaultPageSize, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // A limit below 1 is raised to 1 and one above 200 is cut to 200, so a page always holds
        // between 1 and MaxPageSize summaries.
        limit = Math.Clamp(limit, 1, MaxPageSize);
        // A cursor whose filter differs from this one restarts the read at the newest page,
        // because its anchor belongs to a different match set.
        if (after is not null && after.Filter != filter) after = null;

        var scan = new ScanState();
        var page = new List<Receipt>(limit);
        (bool Exact, Receipt Sale)? last = null;
        ReceiptPageCursor? next = null;
        foreach (var (exact, sale) in Matches(filter, after, limit, now, zone, scan))
        {
            // The loop pulls one match past the limit only to learn that more exist. The cursor is
            // built from the last kept summary, not from that extra one, so the next page starts
            // with it.
            if (page.Count == limit)
            {
                // Exact records whether the last kept row came from the exact-number phase, so the
                // next page can resume inside that phase.
                next = new ReceiptPageCursor { Filter = filter, Exact = last!.Value.Exact, Number = last.Value.Sale.Number, Id = last.Value.Sale.Id };
                break;
            }
            page.Add(sale);
            last = (exact, sale);
        }
        // Only sales get a refund state. Refunds and other types carry null.
        var ids = page.Where(r => r.Type == "sale").Select(r => r.Id).ToList();
        var states = RefundStates(ids);
        var adjusted = Schema.ReadPaymentAdjustments(_db, ids);
        // Summaries drop their items to keep pages light, and only sales get payment adjustments
        // attached.
        return new(
            page.Select(r => new ReceiptSummary(WithAdjustments(r.Items.Count == 0 ? r : r with { Items = [] }, adjusted), r.Type == "sale" ? states.GetValueOrDefault(r.Id, RefundState.None) : null)).ToList(),
            next,
            scan.Rows);
    }

    /// <summary>Every receipt matching the filter, in cursor order, as (exact number, receipt) pairs,
    /// with item text filled in when the filter needs it: the number lookup yields first (when
    /// <paramref name="after"/> carries no cursor or an exact one), then every other match behind
    /// <paramref name="after"/>. Receipts without an active filter are mapped straight off the query,
    /// which already asks at most one past the requested rows; the filter path reads
    /// <see cref="FilterBatch"/> rows a round because rejected rows leave no trace in the SQL.</summary>
    private IEnumerable<(bool Exact, Receipt Sale)> Matches(ReceiptFilter filter, ReceiptPageCursor? after, int limit, DateTimeOffset? now, TimeZoneInfo? zone, ScanState scan)
    {
        var exactNumber = ExactNumberOf(filter.Query);
        // Item text is read only when the item or discount filter needs it, which saves a second
        // query per batch.
        var needItems = filter.Item.Trim().Length > 0 || filter.Discount;
        // An active filter reads in batches far larger than a page; a rejected row costs the consumer
        // one read, not one query, and the match list holds one batch at a time.
        var batch = filter.Active ? FilterBatch : limit + 1;

        // The exact phase runs when there is no cursor or the cursor was left inside it. A
        // non-exact cursor means every exact match has already been returned.
        if (exactNumber is { } n && (after is null || after.Exact))
        {
            // Every receipt carrying the exact number comes first, newest id first.
            string? id = after?.Id;
            while (true)
            {
                // Within one number the rows are ordered by id alone, so "id < last" continues the
                // sweep where the previous batch stopped.
                var where = $"number = {n.ToString(CultureInfo.InvariantCulture)}" + (id is null ? "" : " AND id < " + ReceiptSchema.Lit(id));
                var rows = ReadBatch(where, "id DESC", batch, needItems);
                scan.Rows += rows.Count;
                // Membership is by reference, so a row counts only when the filter hands back that
                // same instance. Iterating the rows themselves keeps the SQL order.
                var matched = new HashSet<Receipt>(ReceiptSearch.Filter(rows, filter, now, zone), ReferenceEqualityComparer.Instance);
                foreach (var r in rows)
                {
                    if (matched.Contains(r)) yield return (true, r);
                }
                // A short batch means the query ran out of rows.
                if (rows.Count < batch) break;
                id = rows[^1].Id;
            }
            // The second phase starts from the top of the list, because the exact phase was the
            // front of it.
            after = null;
        }

        int? number = after?.Number;
        string? tie = after?.Id;
        // Rows with the exact number were already returned in the first phase, so they are
        // excluded here to avoid duplicates.
        string? exclude = exactNumber is { } e ? "number <> " + e.ToString(CultureInfo.InvariantCulture) : null;
        while (true)
        {
            // One strictly descending sweep: `number <= anchor and (number < anchor or id < last)` is
            // `(number, id) < (anchor, last)`, so the pass stays inside one ordered scan.
            var at = number is { } anchor ? $"number <= {anchor.ToString(CultureInfo.InvariantCulture)} AND (number < {anchor.ToString(CultureInfo.InvariantCulture)} OR id < {ReceiptSchema.Lit(tie)})" : null;
            // With anchor 57 and last id "x", this reads number 57 with id < "x", then every
            // number below 57. When there is no cursor and no exact number, the where clause is
            // null.
            var where = at is null ? exclude : exclude is null ? at : at + " AND " + exclude;
            var rows = ReadBatch(where, "number DESC, id DESC", batch, needItems);
            scan.Rows += rows.Count;
            // An inactive filter leaves this null, and every row passes.
            var matched = filter.Active ? new HashSet<Receipt>(ReceiptSearch.Filter(rows, filter, now, zone), ReferenceEqualityComparer.Instance) : null;
            foreach (var sale in rows)
            {
                if (matched is null || matched.Contains(sale)) yield return (false, sale);
            }
            if (rows.Count < batch) break;
            // The next batch resumes strictly after the last row's (number, id) pair, whether or
            // not that row matched.
            number = rows[^1].Number;
            tie = rows[^1].Id;
        }
    }

    /// <summary>Up to <paramref name="limit"/> rows matching <paramref name="where"/> in the given
    /// order; item text is read for the same rows when asked for.</summary>
    private List<Receipt> ReadBatch(string? where, string orderBy, int limit, bool withItems)
    {
        var rows = _db.Rows(Schema.ReceiptsSql(where, orderBy, limit));
        var items = withItems ? Schema.ReadItemsOf(_db, rows.Select(r => ReceiptSchema.Str(r, 0)).ToList()) : null;
        return rows.Select(r => Schema.Map(r, LocationId, items)).ToList();
    }

    /// <summary>The number a query holds to be one receipt number, or null when it did not ask after a
    /// number; everything else stays substring matching.</summary>
    internal static int? ExactNumberOf(string raw)
    {
        // For "#42" or "№ 42" the result is 42. "0042" fails the round-trip check because it
        // prints back as "42", so it stays a substring search. Zero, signs and values past int
        // range give null.
        var norm = raw.Trim().ToLowerInvariant().TrimStart('#', '№').Trim();
        if (norm.Length == 0 || !norm.All(char.IsAsciiDigit)) return null;
        return int.TryParse(norm, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n != 0 && n.ToString(CultureInfo.InvariantCulture) == norm ? n : null;
    }

    /// <summary>The refund state of each of <paramref name="saleIds"/>, from its item quantities and the
    /// refunds recorded against it.</summary>
    private Dictionary<string, RefundState> RefundStates(IReadOnlyCollection<string> saleIds)
    {
        var states = new Dictionary<string, RefundState>(StringComparer.Ordinal);
        // An empty id list returns before any query, so no "IN ()" clause is ever built.
        if (saleIds.Count == 0) return states;
        var ids = ReceiptSchema.InList(saleIds);
        var sales = new Dictionary<string, List<ReceiptItem>>(StringComparer.Ordinal);
        foreach (var r in _db.Rows($"SELECT receipt_id, idx, qty FROM receipt_items WHERE receipt_id IN ({ids}) ORDER BY idx"))
            sales.GetOrAdd(ReceiptSchema.Str(r, 0)).Add(new ReceiptItem { Name = "", Idx = ReceiptSchema.Int(r, 1), Qty = ReceiptSchema.Num(r, 2) });
        var refunds = new Dictionary<string, List<ReceiptItem>>(StringComparer.Ordinal);
        foreach (var r in _db.Rows($"SELECT r.original_receipt_id, i.ref_idx, i.qty FROM receipts r JOIN receipt_items i ON i.receipt_id = r.id WHERE r.type = 'refund' AND r.original_receipt_id IN ({ids})"))
            refunds.GetOrAdd(ReceiptSchema.Str(r, 0)).Add(new ReceiptItem { Name = "", RefIdx = ReceiptSchema.RefIdxOf(ReceiptSchema.Cell(r, 1)), Qty = ReceiptSchema.Num(r, 2) });
        foreach (var saleId in saleIds)
        {
            var sale = Bare(saleId) with { Items = sales.GetValueOrDefault(saleId) ?? [] };
            // All refunds of one sale are merged into a single refund receipt, so RefundStateOf
            // sees every refunded quantity at once.
            var refundsOf = refunds.TryGetValue(saleId, out var r) ? new[] { Bare(saleId + "#refunds") with { Type = "refund", OriginalReceiptId = saleId, Items = r } } : Array.Empty<Receipt>();
            states[saleId] = ReceiptsMath.RefundStateOf(sale, refundsOf);
        }
        return states;
    }

    /// <summary>A receipt with only what the consumer math reads — identity, type, items.</summary>
    private Receipt Bare(string id) => new()
    {
        Id = id,
        LocationId = LocationId,
        Cashier = new CashierRef("", null),
        IssuedAt = "",
        Date = "",
    };

    /// <summary>The stored receipt with this id, with its items; null when there is none.</summary>
    public Receipt? Details(string id)
    {
        // A blank id returns null without touching the source.
        if (string.IsNullOrWhiteSpace(id)) return null;
        var receipt = ReadBatch("id = " + ReceiptSchema.Lit(id), "number DESC, id DESC", 1, withItems: true).FirstOrDefault();
        // Payment adjustments are read only for sales. Other types come back as stored.
        return receipt?.Type == "sale" ? WithAdjustments(receipt, Schema.ReadPaymentAdjustments(_db, [receipt.Id])) : receipt;
    }

    private static Receipt WithAdjustments(Receipt r, IReadOnlyDictionary<string, List<ReceiptPaymentAdjustment>> adjusted)
        => r.Type == "sale" && adjusted.TryGetValue(r.Id, out var values) ? r with { PaymentAdjustments = values } : r;

    /// <summary>The stored sale and every refund stored against it, each with its items; null when there
    /// is no sale with this id.</summary>
    public ReceiptRefundContext? RefundContext(string saleId)
    {
        var sale = Details(saleId);
        if (sale == null) return null;
        // int.MaxValue leaves the read uncapped, so every refund of the sale is returned.
        var refunds = ReadBatch("original_receipt_id = " + ReceiptSchema.Lit(saleId), "number DESC, id DESC", int.MaxValue, withItems: true);
        return new(sale, refunds);
    }

    /// <summary>The newest sale recorded for this order id; null when there is none.</summary>
    public Receipt? SaleOfOrder(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId)) return null;
        // The order id is compared case-insensitively. When several sales match, the highest
        // number wins.
        return ReadBatch("type = 'sale' AND order_id = " + ReceiptSchema.Lit(orderId) + " COLLATE NOCASE", "number DESC, id DESC", 1, withItems: true).FirstOrDefault();
    }

    /// <summary>The last non-refund receipt recorded in the shift, by number; null when the shift has none.</summary>
    public Receipt? LastOfShift(string shiftId)
    {
        if (string.IsNullOrWhiteSpace(shiftId)) return null;
        // The whole shift, minus refunds, is read, and PickLast makes the final choice.
        var receipts = ReadBatch("shift_id = " + ReceiptSchema.Lit(shiftId) + " AND type <> 'refund'", "number DESC, id DESC", int.MaxValue, withItems: true);
        return ReceiptCopy.PickLast(receipts, null, null, shiftId);
    }

    /// <summary>The distinct payment methods over the whole store, narrowed and in order by
    /// <see cref="ReceiptSearch.PayModes"/>; reads only pay_method and payments, one row per distinct group.</summary>
    public IReadOnlyList<string> PayModes(string? selected)
    {
        var seen = new List<(int Number, int Kind, Receipt Sale)>();
        // Each pay_method comes with its highest receipt number, which ranks how recently it was
        // used.
        foreach (var r in _db.Rows("SELECT pay_method, MAX(number) FROM receipts GROUP BY pay_method"))
            seen.Add((ReceiptSchema.Int(r, 1), 0, Bare("") with { PayMethod = ReceiptSchema.Str(r, 0) }));
        // The payments column is queried only when the probed schema has it.
        if (Schema.HasPayments)
            foreach (var r in _db.Rows("SELECT payments, MAX(number) FROM receipts WHERE payments <> '' GROUP BY payments"))
                seen.Add((ReceiptSchema.Int(r, 1), 1, Bare("") with { Payments = ReceiptSchema.ParsePayments(ReceiptSchema.Cell(r, 0)) }));
        // Newer methods come first. At an equal number the pay_method entry (kind 0) precedes the
        // payments entry.
        return ReceiptSearch.PayModes(seen.OrderByDescending(s => s.Number).ThenBy(s => s.Kind).Select(s => s.Sale), selected);
    }

    /// <summary>Closes the source this reader was handed to own; a source given to Over stays open.</summary>
    public void Dispose() { if (_owns) _db.Dispose(); }

    /// <summary>How many rows a page read went through.</summary>
    private sealed class ScanState
    {
        public int Rows;
    }
}
