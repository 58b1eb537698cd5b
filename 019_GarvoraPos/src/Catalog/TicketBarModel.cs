using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Catalog;

/// <summary>
/// План ленты под чеком: группа кнопок оплаты, заменена ли отправка на кухню
/// и показывается ли оплата компактно.</summary>
public sealed record PosTicketDockPlan(
    IReadOnlyList<string> MoneyGroup,
    bool SendReplaced,
    bool CompactPay)
{
    /// <summary>Id кнопки оплаты; добавляется в группу, даже если раскладка её не назвала.</summary>
    public const string PayMore = "payButton";

    /// <summary>Схема раскладки не описывает ленту — старое поведение.</summary>
    public static readonly PosTicketDockPlan Legacy = new([], false, false);

    /// <summary>В ленте есть группа кнопок оплаты.</summary>
    public bool HasMoney => MoneyGroup.Count > 0;
}

/// <summary>id команд ленты и правила их состояния — в одном месте.</summary>
public static class PosDockCommands
{
    public const string SendKitchen = "sendKitchen";
    public const string BillQr = "billQr";
    public const string PayCash = "payCash";
    public const string PayCard = "payCard";

    /// <summary>
    /// A null state means the command does not apply in this context, and Supported then counts it
    /// as unavailable.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(SendKitchen, static c => c is { Taking: true, Retail: false }
            ? new PosCommandState(SendKitchen, PosBillAutoSave.CanSave(c)) : null),
        new(BillQr, static c => c is { Taking: true, Retail: false }
            ? new PosCommandState(BillQr, PosBillAutoSave.Ready(c)) : null),
        new(PayCash, static c => c is { Taking: true, Checkout: true } ? new PosCommandState(PayCash, c.PayReady) : null),
        new(PayCard, static c => c is { Taking: true, Checkout: true } ? new PosCommandState(PayCard, c.PayReady) : null),
    ];
}

public static class PosTicketDock
{
    /// <summary>Подпись свёрнутого «ещё».</summary>
    public const string CompactMore = "⋯";

    /// <summary>Команды оплаты, которые собираются в группу денег.</summary>
    public static IReadOnlySet<string> Money { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        PosDockCommands.PayCash, PosDockCommands.PayCard,
    };

    static bool Supported(PosCommandContext c, string id)
        => PosScreenCommands.IsSupported(id) && PosScreenCommands.State(id, c) != null;

    /// <summary>План ленты по раскладке: без раскладки или для заказа с доставкой — старое поведение;
    /// иначе доступные кнопки оплаты в порядке раскладки и кнопка <c>payButton</c>.</summary>
    public static PosTicketDockPlan Plan(PosScreenView view, PosCommandContext c, bool deliveryTicket = false)
    {
        // Delivery tickets and screens without a layout get an empty group, no replacement and no
        // compact mode.
        if (!view.HasLayout || deliveryTicket) return PosTicketDockPlan.Legacy;
        var order = view.Order("ticketBar");
        // Only ids named in the ticketBar order count, so a supported command the layout omits is
        // ignored.
        bool Usable(string id) => order.Contains(id) && Supported(c, id);
        var ok = order.Where(id => Money.Contains(id) && Usable(id)).ToList();
        var sendKitchen = Usable(PosDockCommands.SendKitchen);
        // Without a usable payment button, compact mode follows sendKitchen.
        if (ok.Count == 0) return new([], sendKitchen, sendKitchen);

        var group = new List<string>();
        // The group keeps layout order, and payButton stays at its layout position, added once.
        foreach (var id in order)
        {
            if (Money.Contains(id) && ok.Contains(id)) group.Add(id);
            else if (id == PosTicketDockPlan.PayMore && !group.Contains(PosTicketDockPlan.PayMore)) group.Add(PosTicketDockPlan.PayMore);
        }
        // Кнопка оплаты есть всегда, даже если раскладка её не назвала.
        if (!group.Contains(PosTicketDockPlan.PayMore)) group.Add(PosTicketDockPlan.PayMore);
        // Once a payment group exists, compact mode is always on.
        return new(group, sendKitchen, true);
    }

    /// <summary>Ряд рабочих команд: при группе оплаты из него убираются кнопки оплаты и быстрый расчёт.</summary>
    public static IReadOnlyList<PosCommandState> Row(IReadOnlyList<PosCommandState> bar, PosTicketDockPlan plan)
        => plan.HasMoney
            ? bar.Where(s => !Money.Contains(s.Id) && s.Id != "fastCheckout").ToList()
            : bar;

    /// <summary>Способ оплаты для кнопки ленты; не кнопка оплаты — <see langword="null"/>.</summary>
    public static string? MethodOf(string id) => id switch
    {
        PosDockCommands.PayCash => "cash",
        PosDockCommands.PayCard => "card",
        _ => null,
    };

    /// <summary>Короткая подпись кнопки в компактной ленте, со счётчиком, если он больше нуля.</summary>
    public static string CompactLabel(string id, string full, int badge, PosTicketDockTexts t)
    {
        var label = id switch
        {
            PosDockCommands.BillQr => "📲 QR",
            "openOrders" => "📂 " + t.OpenShort,
            _ => full,
        };
        // A zero or negative badge leaves the label as is. "📲 QR" with badge 3 gives "📲 QR · 3".
        return badge > 0 ? $"{label} · {badge}" : label;
    }
}
