/*
 * Builds the point-of-sale floor view and turns taps on it into picks. Build first calls Bindings
 * to match plan elements to tables, explicitly by CodeId or softly by a shared label. It then
 * rewrites each hall's elements to match those bindings and asks HallLogic for statuses one hall
 * at a time. Each bound place becomes a spot carrying its open bills (OrdersOf), a badge (BadgeOf)
 * and a resolved status. Tap, TapElement, TapOrders and PickOrder then turn a touched spot into
 * either an OpenBill or a Select pick.
 */
using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

public static class PosTableFloor
{
    /// <summary>
    /// A positive number gives "#" plus the number, so 42 gives "#42". Otherwise the id is cut to
    /// six characters, so "abcdef123" gives "abcdef", and shorter ids are returned whole.
    /// </summary>
    public static string OrderLabel(int orderNumber, string orderId) =>
        orderNumber > 0 ? "#" + orderNumber.ToString(CultureInfo.InvariantCulture) : (orderId.Length > 6 ? orderId[..6] : orderId);

    /// <summary>
    /// Labels the first order and counts the rest, so three orders whose first has number 7 give
    /// "#7 +2". An empty list gives null, meaning no badge.
    /// </summary>
    public static string? BadgeOf(IReadOnlyList<OrderSummary> orders) =>
        orders.Count == 0 ? null
            : OrderLabel(orders[0].OrderNumber, orders[0].OrderId) + (orders.Count > 1 ? " +" + (orders.Count - 1).ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// Null becomes empty, then the text is trimmed and lowercased invariantly, so labels and table
    /// names match despite case and surrounding spaces.
    /// </summary>
    private static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Связки элемента схемы с местом: сперва явная (CodeId), затем по подписи — одно место и один
    /// элемент с одной и той же подписью. Soft=true — связка выведена по подписи.
    /// </summary>
    public static IReadOnlyDictionary<string, (TableCode Table, bool Soft)> Bindings(
        LocationFloorPlan? plan, IReadOnlyList<TableCode> tables)
    {
        // With TryAdd, the first table wins for ids that differ only by case, and later duplicates
        // are ignored.
        var byId = new Dictionary<string, TableCode>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tables) byId.TryAdd(t.Id, t);

        // map is keyed by element id. bound records tables that are already bound explicitly, so
        // the label pass cannot hand them to a second element.
        var map = new Dictionary<string, (TableCode, bool)>();
        var bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var halls = plan?.Halls ?? [];
        // Explicit pass: elements whose CodeId names no known table get no entry here.
        foreach (var el in halls.SelectMany(h => h.Elements))
            if (el.IsBoundPlace && byId.TryGetValue(el.CodeId!, out var t))
            {
                map[el.Id] = (t, false);
                bound.Add(t.Id);
            }

        // Tables with a blank name are skipped, so they can only ever be bound explicitly.
        var byName = tables.Where(t => Norm(t.Name).Length > 0).GroupBy(t => Norm(t.Name))
            .ToDictionary(g => g.Key, g => g.ToList());
        // Only bindable elements with no CodeId and a non-blank label can be softly bound. If two
        // elements both read "5", or two tables are named "5", that label binds nothing.
        foreach (var g in halls.SelectMany(h => h.Elements)
            .Where(e => e.IsBindable && string.IsNullOrEmpty(e.CodeId) && Norm(e.Label).Length > 0)
            .GroupBy(e => Norm(e.Label)))
            if (g.Count() == 1 && byName.TryGetValue(g.Key, out var cand) && cand.Count == 1 && !bound.Contains(cand[0].Id))
                map[g.First().Id] = (cand[0], true);
        return map;
    }

    /// <summary>
    /// Открытые счета этого места, от старых к новым.
    /// </summary>
    public static IReadOnlyList<OrderSummary> OrdersOf(IEnumerable<OrderSummary> openBills, TableCode table) =>
        [.. openBills
            .Where(o => string.Equals(o.QrCode, table.Id, StringComparison.OrdinalIgnoreCase)
                && o.LocationId == table.LocationId
                && HallLogic.IsOpenOrderStatus(o.Status))
            .Select((o, i) => (o, i))
            .OrderBy(x => PosStaleBills.ParseMs(x.o.SessionStart ?? x.o.UpdatedAt) ?? long.MaxValue)
            .ThenBy(x => x.i)
            .Select(x => x.o)];

    public static PosTableFloorModel Build(
        LocationFloorPlan? plan, IReadOnlyList<TableCode> tables, IReadOnlyList<OrderSummary> openBills,
        IEnumerable<Reservation> reservations, long now, string? selectedTableId, TimeZoneInfo? zone = null)
    {
        // A list is reused as is; any other sequence is copied once so it can be read for every
        // hall.
        var booking = reservations as IReadOnlyList<Reservation> ?? [.. reservations];
        var bind = Bindings(plan, tables);
        // Collects the ids of tables shown on any hall; tables left out end up in the loose list.
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var halls = new List<PosTableFloorHall>();
        // Index of the hall holding the selected table; -1 means none has been found yet.
        var selectedTable = -1;
        // A soft binding writes its table id into a copy of the element. A bound element with no
        // binding entry has its CodeId cleared in the copy. As a result, HallLogic and the loop
        // below see exactly the bindings in bind.
        foreach (var raw in plan?.Halls ?? [])
        {
            // Выведенная связка — только для отрисовки: в сохранённый план не попадает.
            var h = raw with
            {
                Elements = [.. raw.Elements.Select(e =>
                    bind.TryGetValue(e.Id, out var b) ? (b.Soft ? e with { CodeId = b.Table.Id } : e)
                    : e.IsBoundPlace ? e with { CodeId = null } : e)],
            };
            // Wraps the single hall in its own plan so statuses are computed per hall.
            var onHall = new LocationFloorPlan { Halls = [h] };
            var info = HallLogic.TableStatuses(onHall, openBills, booking, NoCalls, now, zone)
                .ToDictionary(s => s.ElementId);
            var spots = new Dictionary<string, PosTableFloorSpot>();
            // Relies on each remaining bound place having an entry in bind, since the indexer
            // below throws otherwise.
            foreach (var el in h.Elements.Where(e => e.IsBoundPlace))
            {
                var (t, soft) = bind[el.Id];
                placed.Add(t.Id);
                // Вызов официанта на этой карте не подсвечивается.
                var view = FloorStatus.Resolve(FloorStatus.SignalsOf(info.GetValueOrDefault(el.Id), false, null) with { CallActive = false });
                var selected = selectedTableId is not null
                    && string.Equals(t.Id, selectedTableId, StringComparison.OrdinalIgnoreCase);
                // The first, oldest order becomes Busy, which is the bill Tap opens.
                var orders = OrdersOf(openBills, t);
                spots[el.Id] = new PosTableFloorSpot(el.Id, t, orders.Count > 0 ? orders[0] : null, view, selected)
                {
                    Orders = orders,
                    Badge = BadgeOf(orders),
                    Soft = soft,
                };
                // If the selected table appears in several halls, the first of them is kept.
                if (selected && selectedTable < 0) selectedTable = halls.Count;
            }
            halls.Add(new PosTableFloorHall(h, spots));
        }

        // Tables bound to no element on any hall are listed separately.
        var loose = tables.Where(t => !placed.Contains(t.Id)).ToList();
        // Без выбранного стола открывается первый зал, где есть места.
        if (selectedTable < 0)
            selectedTable = halls.FindIndex(h => !h.Empty);

        // FindIndex gives -1 when no hall has places, and -1 also remains when there are no halls;
        // Math.Max turns both cases into 0.
        return new PosTableFloorModel(halls, loose, Math.Max(0, selectedTable));
    }

    /// <summary>Нажатие по столу: открыть его счёт или выбрать стол.</summary>
    public static PosTablePick Tap(TableCode table, OrderSummary? busy, int ticketLines, bool appending)
    {
        // PosTableChips.OpensBill decides between the two kinds. A Select pick carries no order,
        // even when the table is busy.
        return PosTableChips.OpensBill(busy, ticketLines, appending)
            ? new PosTablePick(PosTablePickKind.OpenBill, table, busy)
            : new PosTablePick(PosTablePickKind.Select, table, null);
    }

    public static PosTablePick? TapElement(PosTableFloorModel model, string elementId, int ticketLines, bool appending)
    {
        // An unknown element id gives null instead of a pick.
        var spot = model.SpotOf(elementId);
        return spot is null ? null : Tap(spot.Table, spot.Busy, ticketLines, appending);
    }

    /// <summary>
    /// Нажатие по месту со связкой: единственный счёт открывается сразу; иначе — null.
    /// </summary>
    public static PosTablePick? TapOrders(PosTableFloorSpot spot) =>
        spot.Orders.Count == 1 ? new PosTablePick(PosTablePickKind.OpenBill, spot.Table, spot.Orders[0]) : null;

    /// <summary>
    /// Opens the chosen order whatever the number of bills at the spot, for use after TapOrders
    /// returned null.
    /// </summary>
    public static PosTablePick PickOrder(PosTableFloorSpot spot, OrderSummary order) =>
        new(PosTablePickKind.OpenBill, spot.Table, order);

    /// <summary>
    /// A shared empty set, so HallLogic sees no active call on any element.
    /// </summary>
    private static readonly IReadOnlySet<string> NoCalls = new HashSet<string>();
}
