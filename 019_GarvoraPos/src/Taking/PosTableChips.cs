using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>
/// Фишки столов зала — чистая математика, без Avalonia и без БД, чтобы
/// привязка к ЧЕКУ (а не к столу) проверялась обычным тестом.
/// </summary>
public static class PosTableChips
{
    /// <summary>
    /// Самый старый открытый ЧЕК этого стола (по коду стола и филиалу) —
    /// по нему стол считается занятым. Чек без отметки времени уходит в конец.
    /// </summary>
    public static OrderSummary? BusyBill(IEnumerable<OrderSummary> openBills, TableCode table) =>
        openBills
            .Where(o => string.Equals(o.QrCode, table.Id, StringComparison.OrdinalIgnoreCase)
                     && o.LocationId == table.LocationId)
            .OrderBy(o => PosStaleBills.ParseMs(o.SessionStart ?? o.UpdatedAt)
                              ?? long.MaxValue)
            .FirstOrDefault();

    /// <summary>
    /// Открывать ли уже открытый чек стола: только если стол занят, в бланке
    /// ещё нет позиций и это не дозапись.
    /// </summary>
    public static bool OpensBill(OrderSummary? busy, int ticketLines,
        bool appending) => busy is not null && ticketLines == 0 && !appending;

    /// <summary>
    /// «● C6 · 2 400» — стол и сумма занятого чека; у свободного
    /// стола остаётся просто номером.
    /// </summary>
    public static string Label(TableCode table, OrderSummary? busy,
        Func<double, string> price) =>
        busy is null ? table.Name : "● " + table.Name + " · " + price(busy.TotalAmount);
}

/// <summary>
/// Результат выбора на сетке столов: открыть чек или дописать в чек
/// занятого стола. Экран разбирает этот результат сам.
/// </summary>
public sealed record PosTablePick(
    PosTablePickKind Kind,
    TableCode Table,
    OrderSummary? Busy);

/// <summary>
/// Спот на плане зала: элемент сцены, его стол, открытый чек и вид стола.
/// </summary>
public sealed record PosTableFloorSpot(
    string ElementId, TableCode Table,
    OrderSummary? Busy,    // открытый чек стола
    TableFloorView View,   // сам стол на плане
    bool Selected)
{
    /// <summary>Открытые чеки этого стола; по умолчанию — занятый чек
    /// или ни одного.</summary>
    public IReadOnlyList<OrderSummary> Orders { get; init; } =
        Busy is null ? [] : [Busy];

    /// <summary>Подпись спота, по умолчанию — по тем же чекам.</summary>
    public string Badge { get; init; } =
        PosTableFloor.BadgeOf(Busy is null ? [] : [Busy]);

    /// <summary>Чек уже есть, но ещё не доехал сюда: серый спот. Само
    /// открытие чека от флага не зависит — <see cref="PosTableChips.OpensBill"/>
    /// сопоставляет по <c>Busy</c>, не по этому флагу.</summary>
    public bool Soft { get; init; }
}

/// <summary>
/// План зала и его споты по id элемента сцены. Пустой, когда на плане
/// нет ни одного спота.
/// </summary>
public sealed record PosTableFloorHall(HallPlan Hall,
    IReadOnlyDictionary<string, PosTableFloorSpot> Spots)
{
    /// <summary>
    /// A hall with a plan but no spots still counts in Halls, so HasScheme and the Scheme default
    /// view stay on even when every hall is Empty. Callers must check this flag per hall.
    /// </summary>
    public bool Empty => Spots.Count == 0;
}

/// <summary>
/// Схема залов для выбора стола: залы со спотами, столы без места на
/// плане и зал, с которого начинать.
/// </summary>
public sealed record PosTableFloorModel(
    IReadOnlyList<PosTableFloorHall> Halls,
    IReadOnlyList<TableCode> Unplaced,
    int StartHall)
{
    /// <summary>Есть хоть один план зала.</summary>
    public bool HasScheme => Halls.Count > 0;

    /// <summary>Вид выбора столов по умолчанию: схема, если есть залы;
    /// иначе — список.</summary>
    public PosTablePickView DefaultView =>
        HasScheme ? PosTablePickView.Scheme : PosTablePickView.List;

    /// <summary>Спот по id элемента сцены; null, если его нет ни в одном
    /// зале.</summary>
    public PosTableFloorSpot? SpotOf(string elementId)
    {
        // Halls are searched in list order and the first match wins, so if two halls share an
        // element id, the spot from the earlier hall is returned and the later one is never
        // reached. Each hall costs one dictionary lookup, so the search grows with the number of
        // halls, not the number of spots.
        foreach (var hall in Halls)
            if (hall.Spots.TryGetValue(elementId, out var spot))
                return spot;
        // This is also the result when Halls is empty, as in the list view, so a null here does
        // not mean the id is malformed.
        return null;
    }
}
