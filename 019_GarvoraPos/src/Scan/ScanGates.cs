namespace Garvora.Pos.Scan;

/// <summary>
/// Гейты веток скана. Знает только, что видно сейчас (меню
/// категорий + выбранный заказ + локация):
/// <see cref="MenuAvailabilityOf"/> отдаёт диспатчу доступность блюда по id.
/// </summary>
/// <param name="TicketLocked">Выбранный заказ запечатан по статусу.</param>
/// <param name="MenuAvailabilityOf">Доступность блюда в меню: доступно,
/// стоп-лист/скрытое/вне расписания → недоступно, иначе не в меню;
/// <see langword="null"/> → блюдо считается не в меню.</param>
public sealed record ScanGates(
    bool TicketLocked = false,
    bool IsRuLocation = false,
    bool IsRetail = false,
    bool AlcoholCurfewActive = false,
    Func<string, MenuAvailability>? MenuAvailabilityOf = null,
    bool RuCzInReceipt = false,
    bool RuEgaisInReceipt = false)
{
    /// <summary>Доступность блюда; без источника меню — не в меню.</summary>
    public MenuAvailability Availability(string productId) =>
        MenuAvailabilityOf?.Invoke(productId) ?? MenuAvailability.NotInMenu;
}
