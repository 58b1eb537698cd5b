using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Host;

/// <summary>Правила отправки заказа и счетчики чека.</summary>
public static partial class TakingScreen
{
    /// <summary>Вид кнопки отправки: в режиме дозаказа — отправка новых; иначе у стойки — оплата,
    /// в зале — на кухню.</summary>
    public static SubmitKind SubmitKindOf(TakingUi ui, PosServiceMode mode) =>
        !ui.DraftMode ? mode == PosServiceMode.Counter ? SubmitKind.Charge : SubmitKind.SendToKitchen
            : SubmitKind.SendNew;

    /// <summary>Кнопка отправки доступна: в режиме дозаказа — нужны новые позиции ИЛИ изменения полей;
    /// первая отправка — непустой чек.</summary>
    public static bool CanSubmit(TakingUi ui) =>
        ui.DraftMode ? ui.NewCount > 0 || ui.FieldsChanged : ui.Lines.Count > 0;

    /// <summary>Кнопка «Чек» активна: есть строки ИЛИ режим дозаказа ИЛИ включены заметки заказа.</summary>
    public static bool CanOpenTicket(TakingUi ui, bool orderNotes) => ui.Lines.Count > 0 || ui.DraftMode || orderNotes;

    /// <summary>Счетчик чека: сумма количеств, округленная вверх до целого.</summary>
    public static int TicketCount(IEnumerable<TicketLine> lines) => (int)Math.Ceiling(lines.Sum(l => l.Quantity));

    /// <summary>Счетчик отправленных строк: весовая строка считается за одну.</summary>
    public static int SentCount(IEnumerable<TicketLine> sent) => (int)Math.Ceiling(sent.Sum(l => l.SoldByWeight ? 1 : l.Quantity));

    /// <summary>Строка, с которой снимается «−1» для позиции.</summary>
    public static string? MinusLineId(IReadOnlyList<TicketLine> lines, string itemId) => Ticket.MinusTarget(lines, itemId)?.LineId;
}

public static partial class TakingScreen
{
    /// <summary>Статус отправленной строки по статусу заказа в работе.</summary>
    public static SentLineStatus StatusOf(string workflowStatus) => workflowStatus switch
    {
        "preparing" => SentLineStatus.Preparing,
        "ready" => SentLineStatus.Ready,
        "served" or "completed" => SentLineStatus.Served,
        "cancelled" or "rejected" => SentLineStatus.Cancelled,
        _ => SentLineStatus.New,
    };
}
