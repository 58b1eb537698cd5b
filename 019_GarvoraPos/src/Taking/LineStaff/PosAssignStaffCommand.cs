using Garvora.Pos.Catalog;

namespace Garvora.Pos.Taking.LineStaff;

/// <summary>
/// Команда «Назначить» (<see cref="Id"/>): выставить строкам подпись провайдера или продавца (модалка назначения).
/// Показывается при приёме заказа, когда в контексте есть факт <see cref="Facts.On"/>; доступна, если на тикете
/// есть строки и тикет не занят.
/// </summary>
public static class PosAssignStaffCommand
{
    /// <summary>Идентификатор команды.</summary>
    public const string Id = "assignStaff";

    /// <summary>Правило команды: без факта <see cref="Facts.On"/> или вне приёма заказа команды нет.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(Id, c => c.Has(Facts.On) && c.Taking
            ? new PosCommandState(Id, c.HasLines && !c.TicketBusy)
            : null),
    ];

    /// <summary>Факты команды назначения строк.</summary>
    public static class Facts
    {
        /// <summary>Назначение сотрудников строкам подключено.</summary>
        public const string On = "lineStaff.on";
    }
}
