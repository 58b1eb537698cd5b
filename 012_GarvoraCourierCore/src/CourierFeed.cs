using Garvora.Auth.Storage;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Delivery.Format;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// Courier order-feed domain core. Its pure functions cover candidate
/// selection with the 48-hour lookback and the 60-row delivered cap, the merge
/// of a fresh sample into the previous rows, sectionization with the per-order
/// "today" rule, route points, and the active-status sets
/// (<c>new/pending/in_progress</c>, where the guest branch adds <c>placed</c>;
/// <c>ready/awaiting_pickup</c> is claimable).
/// </summary>
public static class CourierFeed {
    /// <summary>Rolling candidate window (48h).</summary>
    public const long LookbackHours = 48;

    /// <summary>How many orders are hydrated at once.</summary>
    public const int FeedReadBatch = 12;

    /// <summary>Delivered-row cap across all locations: the newest 60 survive.</summary>
    public const int FeedMaxDelivered = 60;

    /// <summary>The wire status of guest-placed orders.</summary>
    public const string GuestPlacedStatus = "placed";

    /// <summary>Preparing-statuses: the courier sees the order while the venue prepares it.</summary>
    public static readonly IReadOnlySet<string> PreparingStatuses =
        new HashSet<string> { "new", "pending", "in_progress" };

    /// <summary>Ready-statuses: claimable; the courier taps "Pick up" to take the package.</summary>
    public static readonly IReadOnlySet<string> ReadyStatuses =
        new HashSet<string> { "ready", "awaiting_pickup" };

    private static IReadOnlySet<string> Union(IReadOnlySet<string> a, IReadOnlySet<string> b) {
        var s = new HashSet<string>(a);
        s.UnionWith(b);
        return s;
    }

    private static readonly IReadOnlySet<string> CourierTail = new HashSet<string>(ReadyStatuses) { "delivering", "returning" };
    private static readonly IReadOnlySet<string> PreparingWithGuest = new HashSet<string>(PreparingStatuses) { GuestPlacedStatus };
    private static readonly IReadOnlySet<string> ActiveBase = Union(PreparingStatuses, CourierTail);
    private static readonly IReadOnlySet<string> ActiveWithGuest = Union(PreparingWithGuest, CourierTail);

    /// <summary>The preparing-set for a location, keyed on its registry flag.</summary>
    public static IReadOnlySet<string> PreparingStatusesFor(bool guestBeforeAcceptance) =>
        guestBeforeAcceptance ? PreparingWithGuest : PreparingStatuses;

    /// <summary>The active-set for a location, keyed on its registry flag.</summary>
    public static IReadOnlySet<string> ActiveStatuses(bool guestBeforeAcceptance) =>
        guestBeforeAcceptance ? ActiveWithGuest : ActiveBase;

    /// <summary>Claimable (ready/awaiting_pickup) — the "pick up" tap is allowed.</summary>
    public static bool Claimable(string status) => status is not null && ReadyStatuses.Contains(status);

    /// <summary>
    /// One feed pass. It lists the order refs, selects the candidates inside the
    /// lookback window and hydrates them <see cref="FeedReadBatch"/> at a time.
    /// It returns <see langword="null"/> when the refs read yields nothing. A
    /// failed refs read gives an empty, non-authoritative result. Orders that
    /// could not be read are reported as unresolved, and the deferred delivered
    /// history is reported by id.
    /// </summary>
    public static async Task<CourierData?> LoadFeedAsync(
        IOrderFeedSource source,
        IReadOnlyDictionary<string, LocationInfo> locations,
        bool cacheOnly = false,
        long? nowMs = null,
        ICoreLog? log = null,
        CancellationToken ct = default)
    {
        IReadOnlyList<CachedOrderRef> refs;
        try {
            refs = (await source.RefsAsync(cacheOnly, ct).ConfigureAwait(false))!;
            // A null from the source means nothing is available, which is distinct from an empty
            // list. The caller gets null instead of an empty authoritative feed that would wipe
            // the previous rows.
            if (refs is null) return null;
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception e) {
            if (!cacheOnly) log?.Warn("courier.feed", "order refs failed", e);
            // Empty, unauthoritative result.
            return new CourierData(Array.Empty<CourierOrder>(), locations, false);
        }
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The lookback window in milliseconds: 48 × 3,600,000 = 172,800,000, so with now at
        // 200,000,000,000 the cutoff is 199,827,200,000.
        var cutoff = now - LookbackHours * 3600000L;
        var sel = SelectFeedCandidates(refs, locations, cutoff, FeedMaxDelivered);
        var built = new List<CourierOrder>(sel.Candidates.Count);
        var unresolved = new HashSet<string>();
        foreach (var part in sel.Candidates.Chunk(FeedReadBatch)) {
            // Each chunk of at most 12 orders is read in parallel and awaited in full before the
            // next starts, so no more than 12 detail reads are ever in flight. With 30 candidates
            // that is three rounds: 12, 12 and 6.
            var results = await Task.WhenAll(part.Select(r => HydrateAsync(source, locations, r, cacheOnly, log, ct)))
                .ConfigureAwait(false);
            foreach (var h in results) {
                switch (h) {
                    case Hydrated.Ok ok: built.Add(ok.Order); break;
                    // NotDelivery and Missing results fall through both cases, so those orders are
                    // neither shown nor reported as unresolved. A deleted order simply leaves the
                    // feed.
                    case Hydrated.Unread u: unresolved.Add(u.OrderId); break;
                }
            }
        }
        // The result is authoritative even when some reads failed. Those ids travel in the
        // unresolved set, so a merge can keep the rows the courier already sees for them.
        return new CourierData(built, locations, true, unresolved,
            sel.DeferredHistory.Select(r => r.OrderId).ToHashSet());
    }

    private abstract record Hydrated {
        public sealed record Ok(CourierOrder Order) : Hydrated;
        public sealed record Unread(string OrderId) : Hydrated;
        public sealed record NotDelivery : Hydrated { public static readonly NotDelivery Instance = new(); }
        /// <summary>Storage not-found: the order was listed, then deleted.</summary>
        public sealed record Missing : Hydrated { public static readonly Missing Instance = new(); }
    }

    private static async Task<Hydrated> HydrateAsync(
        IOrderFeedSource source,
        IReadOnlyDictionary<string, LocationInfo> locations,
        CachedOrderRef r,
        bool cacheOnly,
        ICoreLog? log,
        CancellationToken ct)
    {
        locations.TryGetValue(r.LocationId, out var loc);
        // An unknown location still gets a domain, its id upper-cased, so the details read is
        // attempted instead of skipped.
        var domain = loc?.S3Prefix ?? r.LocationId.ToUpperInvariant();
        try {
            var det = await source.DetailsAsync(domain, r.OrderId, cacheOnly, ct).ConfigureAwait(false);
            if (det is null) return new Hydrated.Unread(r.OrderId);
            if (det.OrderType != "delivery") return Hydrated.NotDelivery.Instance;
            var built = Assemble(r, det, loc, domain);
            // Canceled orders whose custody is already closed are filtered here after the details
            // are read, because the refs row alone cannot show custody.
            return FeedDropsCanon(built) ? Hydrated.NotDelivery.Instance : new Hydrated.Ok(built);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception e) {
            if (!cacheOnly) log?.Warn("courier.feed", "order details failed: " + r.OrderId, e);
            // Only storage not-found counts as Missing; every other fault leaves the order unread.
            return IsStorageNotFound(e) ? Hydrated.Missing.Instance : new Hydrated.Unread(r.OrderId);
        }
    }

    /// <summary>
    /// Storage not-found: either the storage error says so, or the shared
    /// read-failure classifier calls the fault <see cref="StorageReadFailure.NotFound"/>.
    /// </summary>
    public static bool IsStorageNotFound(Exception e) =>
        StorageErrors.IsNotFound(e) || StorageReadFailures.Classify(e) == StorageReadFailure.NotFound;

    /// <summary>
    /// An order whose status is a cancel class and whose custody is no longer
    /// open is dropped from the feed.
    /// </summary>
    public static bool FeedDropsCanon(CourierOrder order) =>
        CourierLifecycle.CustodyCancelled.Contains(CourierLifecycle.NormStatus(order.Status))
        && !CourierLifecycle.CustodyOpen(order.LifecycleCanon());

    // Order of the active rows: out on a leg first, then ready, then the rest.
    private static int ReadRank(string status) => status switch {
        "delivering" or "returning" => 0, _ when ReadyStatuses.Contains(status) => 1, _ => 2 };

    /// <summary>
    /// Candidate selection and the global delivered cap. Only rows without a
    /// source are considered. Rows with custody come first, in full. Active rows
    /// follow, ranked by leg, then ready, then the rest, oldest first within a
    /// rank. Last come the newest <paramref name="maxDelivered"/> delivered rows.
    /// Active and delivered rows stamped before <paramref name="cutoffMs"/> are
    /// dropped, as are rows whose order type is set to anything but delivery.
    /// Delivered rows beyond the cap become the deferred history.
    /// </summary>
    public static FeedSelection SelectFeedCandidates(
        IReadOnlyList<CachedOrderRef> refs,
        IReadOnlyDictionary<string, LocationInfo> locations,
        long cutoffMs,
        int maxDelivered = FeedMaxDelivered)
    {
        var custody = new List<CachedOrderRef>();
        var active = new List<CachedOrderRef>();
        var delivered = new List<CachedOrderRef>();
        foreach (var r in refs) {
            if (string.IsNullOrWhiteSpace(r.Source)) {
                // Rows with custody skip the status, cutoff and order-type filters. They are
                // always candidates, and they are never counted against the delivered cap.
                if (r.Custody is not null) { custody.Add(r); continue; }
                var st = r.Status;
                // The guest `placed` joins the active set per the location's
                // registry flag; delivered counts against the cap below.
                locations.TryGetValue(r.LocationId, out var loc);
                var guest = loc is not null && loc.GuestOrdersBeforeAcceptance;
                if (ActiveStatuses(guest).Contains(st)
                    || st == "delivered") {
                    // An unparsable stamp keeps the row.
                    if (r.UpdatedAt is { } u && ParseMillis(u) is { } ms && ms < cutoffMs) continue;
                    var otRow = r.OrderType?.Trim().ToLowerInvariant() ?? "";
                    // A blank order type is admitted.
                    if (otRow.Length > 0 && otRow != "delivery") continue;
                    (st == "delivered" ? delivered : active).Add(r);
                }
            }
        }
        // Despite the name, this list holds the active rows. Ranked rows keep the oldest first, so
        // the longest-waiting order leads within each rank.
        var deliveredSel = active
            .OrderBy(r => ReadRank(r.Status))
            .ThenBy(r => r.UpdatedAt ?? "", StringComparer.Ordinal).ToList();
        var deliv = delivered
            .OrderByDescending(r => r.UpdatedAt ?? "", StringComparer.Ordinal)
            .ToList();
        // deliv is sorted newest first, so the tail beyond maxDelivered is
        // exactly the displaced set.
        var history = new List<CachedOrderRef>();
        // With 75 delivered rows and a cap of 60, rows 61 to 75 by age, the 15 oldest, become the
        // deferred history. Nothing is deferred at or below the cap.
        history.AddRange(deliv.Skip(maxDelivered));
        // The output order is custody, then active, then delivered. Hydration runs in this order,
        // so held packages are read in the first batches.
        return new FeedSelection([.. custody, .. deliveredSel, .. deliv.Take(maxDelivered)], history);
    }

    /// <summary>
    /// Merges a fresh sample into the previous rows. A previous row that the
    /// sample does not hold stays only while the sample is unauthoritative or
    /// its id is unconfirmed. Fresh rows overlay by orderId, except that a fresh
    /// row whose order revision is strictly older than the current one keeps the
    /// current row (<see cref="CanonIsOlder"/>). The order of first appearance
    /// is kept.
    /// </summary>
    public static IReadOnlyList<CourierOrder> MergeFeed(
        IReadOnlyList<CourierOrder> previous,
        CourierData data)
    {
        // First sight (empty previous row set) takes the sample verbatim.
        if (previous.Count == 0) return data.Orders;
        var freshIds = new HashSet<string>(data.Orders.Select(o => o.OrderId));
        var prevByOrderId = new Dictionary<string, CourierOrder>();
        // If previous holds the same id twice, the later row is the one compared against a fresh
        // row.
        foreach (var o in previous) prevByOrderId[o.OrderId] = o;
        var unresolvedIds = data.UnconfirmedOrderIds;
        var merged = new Dictionary<string, CourierOrder>();
        var keys = new List<string>();
        void Put(CourierOrder o) {
            if (!merged.ContainsKey(o.OrderId)) keys.Add(o.OrderId);
            merged[o.OrderId] = o;
        }
        foreach (var o in previous) {
            if (freshIds.Contains(o.OrderId)) continue;
            // A row that is absent from an authoritative sample is dropped unless its read failed.
            // A failed read keeps the row, so a transient error never hides an order.
            if (data.Authoritative && !unresolvedIds.Contains(o.OrderId)) continue;
            Put(o);
        }
        foreach (var o in data.Orders) {
            // Fresh rows are visited after the carried rows, so new ids append at the end. An id
            // already present keeps its original position even when its content is replaced.
            Put(prevByOrderId.TryGetValue(o.OrderId, out var current) && CanonIsOlder(o, current) ? current : o);
        }
        return keys.Select(k => merged[k]).ToList();
    }

    /// <summary>
    /// Whether the incoming row is strictly older on the order-revision chain.
    /// The overlay is rejected only when both revisions are present and the
    /// incoming one is lower. A missing revision on either side admits it.
    /// </summary>
    public static bool CanonIsOlder(CourierOrder incoming, CourierOrder current) =>
        incoming.OrderRevision is { } incRev && current.OrderRevision is { } curRev && incRev < curRev;

    /// <summary>
    /// Runs <see cref="MergeFeed"/> and then <see cref="Sectionize"/> over the
    /// merged set. Doing both in one function keeps rows and sections in
    /// agreement. A <paramref name="preliminary"/> projection carries no
    /// authority markers. Otherwise the sections carry the feed's staleness,
    /// the ids shown but not fresh, the count of unresolved ids not shown, and
    /// the deferred-history count.
    /// </summary>
    public static FeedProjection ProjectFeed(
        IReadOnlyList<CourierOrder> previous,
        CourierData data,
        string? mySub,
        long now,
        Func<string, bool>? guestBeforeFor = null,
        bool preliminary = false,
        TimeZoneInfo? deviceZone = null)
    {
        var merged = MergeFeed(previous, data);
        var sections = Sectionize(merged, mySub, now, guestBeforeFor, deviceZone);
        if (preliminary) return new FeedProjection(merged, sections);
        var freshIds = new HashSet<string>(data.Orders.Select(o => o.OrderId));
        var shown = new HashSet<string>(merged.Select(o => o.OrderId));
        // The stale ids are rows shown from the carry-over and not from this sample. After a
        // failed refs read, every shown row is stale.
        var stale = new HashSet<string>(merged.Select(o => o.OrderId).Where(id => !freshIds.Contains(id)));
        // This counts only the unresolved ids that the merge could not fill from earlier rows.
        // They had no previous copy to show.
        var missing = data.Unresolved.Count(id => !shown.Contains(id));
        return new FeedProjection(merged, sections with {
            FeedStale = !data.Authoritative,
            StaleOrderIds = stale,
            MissingOrderCount = missing,
            DeferredHistoryCount = data.DeferredCount,
        });
    }

    /// <summary>
    /// Resection over the rows the feed already holds under a fresh identity,
    /// with no I/O. The previous projection's authority markers are carried
    /// forward, and only the stale ids still held are kept.
    /// </summary>
    public static CourierSections ResectionLocally(
        IReadOnlyList<CourierOrder> orders,
        CourierSections current,
        string? mySub,
        long now,
        Func<string, bool>? guestBeforeFor = null,
        TimeZoneInfo? deviceZone = null)
    {
        var ids = new HashSet<string>(orders.Select(o => o.OrderId));
        return Sectionize(orders, mySub, now, guestBeforeFor, deviceZone) with {
            FeedStale = current.FeedStale,
            StaleOrderIds = current.StaleIds.Where(ids.Contains).ToHashSet(),
            MissingOrderCount = current.MissingOrderCount,
            DeferredHistoryCount = current.DeferredHistoryCount,
        };
    }

    /// <summary>
    /// Parses a wire instant to unix millis. An unusable stamp yields null,
    /// never 0, through <see cref="DeliveryFormat.ParseInstantMs"/>.
    /// </summary>
    public static long? ParseMillis(string? iso) => DeliveryFormat.ParseInstantMs(iso);

    /// <summary>
    /// Builds a CourierOrder from an order.json. The items total sums the line
    /// totals of lines that are neither cancelled nor rejected. The preview
    /// names up to six of those lines with their quantities. The fee is the
    /// delivery fee, 0 when unset, and the total is the items plus the fee.
    /// </summary>
    public static CourierOrder Assemble(CachedOrderRef r, OrderFile det, LocationInfo? loc, string domain)
    {
        double itemsTotal = 0;
        var itemsNames = new List<string>();
        // Names are counted only when non-blank, but every surviving line counts here, so
        // ItemsCount can exceed the number of names in the preview.
        var lineCount = 0; // non-cancelled lines — the honest item total
        foreach (var it in det.Items) {
            var ws = it.WorkflowStatus;
            if (ws is "cancelled" or "rejected") continue;
            lineCount++;
            itemsTotal += it.TotalPrice;
            if (!string.IsNullOrWhiteSpace(it.ItemName))
                itemsNames.Add(QtyFormat.FormatLineQtySuffixed(it.Quantity, it.SoldByWeight == true) + " " + it.ItemName);
        }
        // The fee falls back to 0.0, so Total is never null. With items of 12.5 and 7.5 and a fee
        // of 3, Total is 23.
        var fee = det.Delivery?.Fee ?? 0.0;
        return new CourierOrder {
            OrderId = r.OrderId,
            LocationId = r.LocationId,
            Domain = domain,
            OrderNumber = det.OrderNumber is { } onum ? onum :
                r.OrderNumber > 0 ? r.OrderNumber : (int?)null,
            Status = det.Status ?? r.Status,
            CreatedAt = det.PlacedAt ?? det.CreatedAt ?? r.UpdatedAt,
            UpdatedAt = det.UpdatedAt ?? r.UpdatedAt,
            Address = det.Delivery?.Address,
            Lat = det.Delivery?.Lat,
            Lng = det.Delivery?.Lng,
            DeliveryNotes = det.Delivery?.Notes,
            OrderNotes = det.Notes,
            Fee = fee,
            DistanceKm = det.Delivery?.DistanceKm,
            CustomerName = det.Customer?.Name,
            Phone = det.Customer?.Phone,
            PaymentMethod = det.PaymentMethod,
            PaymentStatus = det.PaymentStatus,
            Total = itemsTotal + fee,
            // OrderTotal is deep-cloned so the order never shares the source
            // tree; the settlement amounts go through the cash-on-delivery readers.
            OrderTotal = det.OrderTotal?.DeepClone(),
            AmountDueMinor = CourierModels.ReadCodMinor(det.AmountDueMinor),
            PaidAmountMinor = CourierModels.ReadCodMinor(det.PaidAmountMinor),
            PaymentChargeId = CourierModels.ReadCodString(det.PaymentChargeId),
            PosPartialPayments = CourierModels.ReadCodPartials(det.PosPayment),
            HasRefunds = CourierModels.ReadCodRefunds(det.Refunds),
            Tip = det.TipAmount,
            Currency = loc?.Currency ?? det.Currency ?? "GEL",
            // The honest item total: lines that are neither cancelled nor
            // rejected. Independent of ItemsPreview, which caps the names shown.
            ItemsCount = lineCount,
            ItemsPreview = itemsNames.Take(6).ToList(),
            CourierSub = Nz(det.Courier?.Sub),
            CourierName = Nz(det.Courier?.Name),
            TakenAt = Nz(det.Courier?.TakenAt),
            PickedUpAt = Nz(det.Courier?.PickedUpAt),
            DeliveredAt = Nz(det.Courier?.DeliveredAt),
            ScheduledFor = Nz(Nz(det.Delivery?.ScheduledFor) ?? det.ScheduledFor),
            // ETA in minutes: the delivery's value, else the order-level one.
            EtaMinutes = det.Delivery?.EtaMinutes is { } eta ? (double)eta : det.EtaMinutes,
            Timezone = loc?.Timezone,
            Lifecycle = CourierLifecycle.Parse(det.CourierLifecycle),
            OrderRevision = CourierModels.ReadCodMinor(det.OrderRevision),
        };
    }

    internal static string? Nz(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Sections from a merged order set:
    /// <list type="bullet">
    ///   <item>holding: the orders <see cref="HoldsPackage"/> accepts, by TakenAt;</item>
    ///   <item>ready: the ready-set, by updatedAt;</item>
    ///   <item>preparing: the preparing-set per the order's own location flag, newest first;</item>
    ///   <item>delivered today: the courier's own delivered orders whose delivered
    ///     (else updated) instant falls on today in the order's zone
    ///     (<see cref="ZoneOrDevice"/>), newest first.</item>
    /// </list>
    /// </summary>
    public static CourierSections Sectionize(
        IReadOnlyList<CourierOrder> all,
        string? mySub,
        long now,
        Func<string, bool>? guestBeforeFor = null,
        TimeZoneInfo? deviceZone = null)
    {
        // With no per-location lookup, every location is treated as not accepting guest orders
        // early, so "placed" orders never appear as preparing.
        var guest = guestBeforeFor ?? (_ => false);
        var byU = StringComparer.Ordinal;
        // A held order can also appear in the ready or preparing lists. Each section tests its own
        // rule, and the sections are not made exclusive.
        var holding = all.Where(o => HoldsPackage(o, mySub)).OrderBy(o => o.TakenAt ?? "", byU).ToList();
        var ready = all.Where(o => ReadyStatuses.Contains(o.Status)).OrderBy(o => o.UpdatedAt ?? "", byU).ToList();
        // The preparing-set per the order's OWN location flag — guest status is
        // location policy, never a global truth.
        var preparing = all.Where(o => PreparingStatusesFor(guest(o.LocationId)).Contains(o.Status))
            .OrderByDescending(o => o.CreatedAt ?? "", byU).ToList();
        var delivered = all.Where(o =>
                o.Status == "delivered" && o.CourierSub == mySub
                && IsToday(o.DeliveredAt ?? o.UpdatedAt, now, o.Timezone, deviceZone))
            .OrderByDescending(o => o.DeliveredAt ?? o.UpdatedAt ?? "", byU).ToList();
        return new CourierSections(holding, ready, preparing, delivered);
    }

    /// <summary>
    /// The courier holds the package when the order is theirs and it is either
    /// out for delivery or its lifecycle still has open custody.
    /// </summary>
    public static bool HoldsPackage(CourierOrder order, string? mySub)
    {
        // A blank sub never holds anything. This stops an unassigned order with a null or empty
        // CourierSub from matching a missing identity.
        if (string.IsNullOrWhiteSpace(mySub) || order.CourierSub != mySub) return false;
        if (order.Status == "delivering") return true;
        return CourierLifecycle.CustodyOpen(order.LifecycleCanon());
    }

    /// <summary>The physical load: the number of the courier's active orders.</summary>
    public static int PhysicalLoad(IReadOnlyList<CourierOrder> myActive) => myActive.Count;

    /// <summary>
    /// Held orders whose lifecycle still permits guest tracking.
    /// </summary>
    public static IReadOnlyList<CourierOrder> GuestTrackOrders(IReadOnlyList<CourierOrder> myActive) =>
        myActive.Where(o => CourierLifecycle.GuestTrackAllowed(o.LifecycleCanon())).ToList();

    /// <summary>
    /// The current leg's destination point. On the return leg it is the venue
    /// the package goes back to, otherwise the customer's point. It is null when
    /// the coordinates are missing.
    /// </summary>
    public static LatLng? RoutePoint(CourierOrder order, LocationInfo? venue)
    {
        // On the return leg the venue's coordinates are used. A venue that is not known gives
        // null, never the customer's point.
        if (CourierLifecycle.ReturnWork(order.LifecycleCanon()))
            return venue?.Lat is { } vlt && venue.Lng is { } vln
                ? new LatLng(vlt, vln)
                : null;
        return order.Lat is { } lt && order.Lng is { } ln ? new LatLng(lt, ln) : null;
    }

    /// <summary>An order can join the route when it has a point to route to.</summary>
    public static bool CanAddToRoute(CourierOrder order, LocationInfo? venue) => RoutePoint(order, venue) is not null;

    /// <summary>
    /// The venue's address, trimmed; null when the venue or its address is
    /// missing or blank.
    /// </summary>
    public static string? VenueAddress(LocationInfo? venue)
    {
        var a = venue?.Address?.Trim();
        return string.IsNullOrEmpty(a) ? null : a;
    }

    /// <summary>
    /// Whether the route point of any selected order differs between the two
    /// sets. A point appearing or disappearing counts as a change, and two
    /// absent points do not. Orders missing from either set are ignored.
    /// </summary>
    public static bool RouteInvalidated(
        IReadOnlyList<CourierOrder> prev,
        IReadOnlyList<CourierOrder> next,
        IReadOnlyList<string> selection,
        IReadOnlyDictionary<string, LocationInfo> locations)
    {
        if (selection.Count == 0) return false;
        // Map by id; the last copy of a duplicate id wins.
        var before = prev.GroupBy(o => o.OrderId).ToDictionary(g => g.Key, g => g.Last());
        var after = next.GroupBy(o => o.OrderId).ToDictionary(g => g.Key, g => g.Last());
        // The pattern `is var` always matches. It only binds p2 and p1 for the null and inequality
        // test that follows.
        return selection.Any(id => before.TryGetValue(id, out var b) && after.TryGetValue(id, out var a)
                                   && RoutePoint(a, locations.GetValueOrDefault(a.LocationId)) is var p2
                                   && RoutePoint(b, locations.GetValueOrDefault(b.LocationId)) is var p1
                                   && (p1 is null != p2 is null || (p1 is { } x && p2 is { } y && x != y)));
    }

    /// <summary>"Today" means the same calendar day as <paramref name="now"/>, both
    /// rendered in the order's zone, with the device zone as the fallback. An
    /// unusable stamp is never today.</summary>
    public static bool IsToday(string? iso, long now, string? timezone = null, TimeZoneInfo? deviceZone = null) {
        long ms;
        if (ParseMillis(iso) is { } p) ms = p; else return false;
        var zone = ZoneOrDevice(timezone, deviceZone);
        // Both instants are converted to the same zone before taking the date. Near midnight, a
        // delivery at 23:30 in the order's zone stays on today even when UTC has already rolled
        // over.
        var d = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).Date;
        var n = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(now), zone).Date;
        return d == n;
    }

    /// <summary>
    /// Returns the given zone when its id resolves, else the device zone, which
    /// is <see cref="TimeZoneInfo.Local"/> unless one is injected. The today
    /// rule (<see cref="IsToday"/>) uses it.
    /// </summary>
    public static TimeZoneInfo ZoneOrDevice(string? timezone, TimeZoneInfo? deviceZone = null)
    {
        TimeZoneInfo device = deviceZone ?? TimeZoneInfo.Local;
        var id = timezone?.Trim() ?? "";
        if (id.Length == 0) return device;
        try {
            // An unknown or malformed id falls back to the device zone rather than throwing, so
            // one bad zone on an order never breaks sectioning.
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        } catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) {
            return device;
        }
    }
}
