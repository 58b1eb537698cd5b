using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// Состояние экрана приёма заказа. Отправленное (<see cref="SentLines"/>, зафиксированное в базе) и черновик
/// (<see cref="Lines"/>) — разные пачки. <see cref="Loading"/> — «Загружаем…», <see cref="Error"/> — текст
/// <c>ErrorBanner</c>.
/// </summary>
public sealed record TakingUi
{
    public bool Active { get; init; }

    public bool Loading { get; init; }

    public string? Error { get; init; }

    public LocationInfo? Location { get; init; }

    /// <summary>Выбранный стол; null, пока не выбран.</summary>
    public TableCode? Table { get; init; }

    /// <summary>Все столы — для селектора смены стола.</summary>
    public IReadOnlyList<TableCode> AvailableTables { get; init; } = [];

    /// <summary>
    /// A null value means a new order. That switches off the scheduled discount and leaves
    /// SavedLines empty.
    /// </summary>
    public OrderSummary? TargetOrder { get; init; }

    public IReadOnlyList<CdnCategory> Categories { get; init; } = [];

    public IReadOnlyList<CdnCategory> CategoryNodes { get; init; } = [];

    /// <summary>
    /// While DraftMode is off and TargetOrder is set, these lines are the saved ones (see
    /// SavedLines). Otherwise they are the unsent draft.
    /// </summary>
    public IReadOnlyList<TicketLine> Lines { get; init; } = [];

    /// <summary>Блюдо, открытое в панели опций; null — панель закрыта.</summary>
    public CdnMenuItem? Editing { get; init; }

    public bool Submitting { get; init; }

    /// <summary>Когда кэшем утверждено меню торговой точки (unix мс); null — свежесть не проверяли.</summary>
    public long? MenuCachedAtMs { get; init; }

    /// <summary>Фоновый sync не смог обновить кэш меню.</summary>
    public bool MenuLoadFailed { get; init; }

    /// <summary>Уже зафиксированные в базе линии, только на чтение.</summary>
    public IReadOnlyList<TicketLine> SentLines { get; init; } = [];

    /// <summary>Есть несохранённый черновик поверх открытого чека.</summary>
    public bool DraftMode { get; init; }

    /// <summary>Число черновых (неотправленных) строк.</summary>
    public int UnsentCount { get; init; }

    /// <summary>
    /// Compared with SentNotes after trimming, with null treated as empty.
    /// </summary>
    public string OrderNotes { get; init; } = "";

    /// <summary>Комментарий, как он зафиксирован при последнем сохранении.</summary>
    public string SentNotes { get; init; } = "";

    /// <summary>Настройки отображения кассира.</summary>
    public PosViewSettings View { get; init; } = new();

    /// <summary>Гостей за столом — null, если не указано.</summary>
    public int? Guests { get; init; }

    public int ActiveGuestNo { get; init; }

    public string Locale { get; init; } = "en";

    /// <summary>Имя заказа/таба — null, если без имени.</summary>
    public string? TabName { get; init; }

    /// <summary>Тип заказа (dine-in / takeaway / delivery).</summary>
    public string OrderType { get; init; } = "dine-in";

    /// <summary>Кастомный тип заказа; null — встроенный тип.</summary>
    public PosCustomOrderType? CustomOrderType { get; init; }

    /// <summary>Тип заказа, как он зафиксирован при последнем сохранении.</summary>
    public string? SentOrderType { get; init; }

    /// <summary>Кастомный тип, как он зафиксирован при последнем сохранении.</summary>
    public PosCustomOrderType? SentCustomOrderType { get; init; }

    /// <summary>Атрибуты выдачи заказа.</summary>
    public OrderHandoffExtras Handoff { get; init; } = OrderHandoffExtras.Empty;

    /// <summary>unix мс открытия заказа; null у черновика — берётся текущий момент.</summary>
    public long? OpenedAtMs { get; init; }

    /// <summary>Комбо, подсказку к которым кассир закрыл, — не предлагать их снова.</summary>
    public IReadOnlySet<string> ComboSuggestDismissed { get; init; } =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Скидка чека в минорных единицах валюты: процент от подытога, округлённый до копейки.
    /// </summary>
    public long CheckDiscountMinor =>
        ScheduledDiscount is { } discount
            ? BillMoney.RoundLong(BillMoney.ToMinor(Subtotal, Currency) * Math.Min(100d, discount.Percent) / 100d)
            : 0;

    /// <summary>
    /// Converted back from the rounded minor amount, so it matches the minor-unit discount exactly.
    /// For example, a subtotal of 25.50 at 10% gives 2550 × 10 / 100 = 255 minor units, which is
    /// 2.55. A percent above 100 is capped at 100.
    /// </summary>
    public double CheckDiscountAmount => CheckDiscountMinor > 0 ? BillMoney.FromMinor(CheckDiscountMinor, Currency) : 0;

    /// <summary>Правило сервисного сбора по правилам точки и настройке стола.</summary>
    public ServiceFee? ServiceFeeRule => PointSchedule.PartyServiceChargeRule(
        Location?.PointRules,
        Table is { } t ? new TableFee(t.ServiceFeeEnabled, t.ServiceFeeType, t.ServiceFeeValue, t.LocationId) : null,
        Location?.Id,
        Guests,
        AtMs);

    /// <summary>Сервис-сбор по сумме после скидки, 0 — не начисляется.</summary>
    public double ServiceFeeAmount => Ticket.ServiceCharge(BillMoney.Round2(Subtotal - CheckDiscountAmount), ServiceFeeRule);

    /// <summary>Момент расчёта правил: открытие заказа, иначе текущий момент.</summary>
    private long AtMs => OpenedAtMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Действующая часовая скидка по правилам точки — только для нового заказа с блюдами, пока кассир её не закрыл.</summary>
    public ScheduledDiscount? ScheduledDiscount => Lines.Count == 0 || TargetOrder is not null || ScheduledDiscountDismissed
        ? null
        : PointSchedule.ActiveDiscount(Location?.PointRules, AtMs);

    /// <summary>Блюдо вне своих расписаний доступности; «сейчас» — по часовому поясу точки.</summary>
    public bool OffSchedule(CdnMenuItem item, long? nowMs = null)
    {
        // An item with no schedules, or a location without point rules, always counts as
        // available.
        if (item.AvailabilitySchedules.Count == 0 || Location?.PointRules is not { } rules)
        {
            return false;
        }

        // Callers may pass a fixed moment so that several items are checked against the same
        // instant.
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return !PointSchedule.IsAvailable(item.AvailabilitySchedules, PointSchedule.LocalNowAt(rules.Timezone, now), rules.MenuPeriodOverride, now);
    }

    /// <summary>Кассир закрыл часовую скидку.</summary>
    public bool ScheduledDiscountDismissed { get; init; }

    /// <summary>Сколько новых блюд уйдёт на кухню.</summary>
    public int NewCount => DraftSend.NewCount(Lines);

    /// <summary>Комментарий расходится с сохранённым.</summary>
    public bool NotesChanged => (OrderNotes?.Trim() ?? "") != (SentNotes?.Trim() ?? "");

    /// <summary>
    /// Clearing Guests to null never counts as a change. Only a set value that differs from
    /// SentGuests does.
    /// </summary>
    public bool GuestsChanged => Guests is not null && Guests != SentGuests;

    public int? SentGuests { get; init; }

    /// <summary>Имя, как оно зафиксировано при последнем сохранении.</summary>
    public string? SentTabName { get; init; }

    /// <summary>
    /// Whitespace is trimmed and null equals empty, so padding alone is not a change.
    /// </summary>
    public bool TabNameChanged => (TabName?.Trim() ?? "") != (SentTabName?.Trim() ?? "");

    /// <summary>
    /// Stays false until a saved type exists. The custom type is compared by Id only.
    /// </summary>
    public bool OrderTypeChanged => SentOrderType is not null
        && (OrderType != SentOrderType || CustomOrderType?.Id != SentCustomOrderType?.Id);

    /// <summary>Тип заказа нельзя менять.</summary>
    public bool OrderTypeLocked => PosOrderTypes.Locked(OrderType);

    /// <summary>
    /// True if any one of the tracked order fields differs from its last saved value.
    /// </summary>
    public bool FieldsChanged => NotesChanged || GuestsChanged || TabNameChanged || OrderTypeChanged;

    /// <summary>Кол-во карточек-гостей по числу гостей и по черновым и отправленным линиям.</summary>
    public int GuestBarCount =>
        TicketService.GuestBarCount(Guests, [.. Lines, .. SentLines]);

    /// <summary>
    /// Линии, уже зафиксированные в базе; пусто без открытого заказа.
    /// </summary>
    public IReadOnlyList<TicketLine> SavedLines => TargetOrder is null
        ? Array.Empty<TicketLine>()
        : DraftMode
            ? SentLines
            : Lines;

    /// <summary>Контекст предзаказа по брони; null — обычный заказ.</summary>
    public PreorderContext? Preorder { get; init; }

    public string? ScheduledFor { get; init; }

    /// <summary>Блюда предзаказа удерживаются до времени брони.</summary>
    public bool PreorderHold => Preorder is { } ctx && ReservationPreorder.HoldActive(ctx.Reservation, OrderType, SavedLines);

    /// <summary>Удержанные блюда предзаказа можно отпустить на кухню.</summary>
    public bool PreorderCanRelease => Preorder is not null
        && TargetOrder is not null
        && OrderType == "dine-in"
        && ReservationPreorder.Unreleased(SavedLines)
        && ReservationPreorder.HasHeld(SavedLines);

    /// <summary>
    /// Only Lines count, never SentLines. The discount and service charge follow this value.
    /// </summary>
    public double Subtotal => Ticket.Subtotal(Lines);

    /// <summary>
    /// Falls back to GEL while no location is loaded.
    /// </summary>
    public string Currency => Location?.Currency ?? "GEL";

    /// <summary>
    /// Checks only draft Lines, so it can be true while SentLines are shown.
    /// </summary>
    public bool IsEmpty => Lines.Count == 0;
}
