namespace Garvora.Courier.Core;

/// <summary>
/// Навигация экрана: выбранная карточка и заявка на сдачу COD. Всё — чистые переходы поверх
/// <c>CourierUiState</c>.
/// </summary>
public sealed class CourierScreenNav
{
    /// <summary>
    /// Kept between Sync calls so WatchOpenOrder can compare the open assignment with the new feed
    /// state.
    /// </summary>
    OpenedAssignment? _opened;

    /// <summary>Открытая карточка; null — шторка закрыта.</summary>
    public string? SelectedOrderId { get; private set; }

    /// <summary>Заявка на сдачу COD; null — за экраном.</summary>
    public string? PodOrderId { get; private set; }

    /// <summary>В полёте сдача COD или другое мутирующее действие карточки.</summary>
    public bool PodBusy { get; private set; }

    /// <summary>Верхний слой: POD перекрывает шторку.</summary>
    public CourierOverlay Overlay(CourierUiState ui, long nowMs)
    {
        // POD takes precedence only while its target still resolves to an order; a stale
        // PodOrderId falls through to the card or the lists.
        if (CourierAssignments.PodTargetOf(PodOrderId, ui.Orders, ui.MySub, nowMs).Order != null)
            return CourierOverlay.Pod;
        return ui.OrderById(SelectedOrderId) != null ? CourierOverlay.Flow : CourierOverlay.Tabs;
    }

    /// <summary>Открывает карточку заказа.</summary>
    public void OpenOrder(string orderId) => SelectedOrderId = orderId;

    /// <summary>Закрывает карточку — возврат к спискам.</summary>
    public void CloseOrder() => SelectedOrderId = null;

    /// <summary>Открывает POD для заказа; выбранная карточка остаётся.</summary>
    public void OpenPod(string orderId) => PodOrderId = orderId;

    /// <summary>
    /// Закрытие POD. <c>false</c> — учёт в полёте, не закрыто.
    /// </summary>
    public bool ClosePod()
    {
        // Closing is refused while a cash collection is in flight, so its result still has a
        // screen to land on.
        if (PodBusy) return false;
        PodOrderId = null;
        return true;
    }

    /// <summary>Учёт наличных начат — закрыть POD до его окончания нельзя.</summary>
    public void BeginPod() => PodBusy = true;

    /// <summary>
    /// <paramref name="close"/> после успешного учёта закрывает POD и карточку; иначе POD
    /// остаётся открытым для повторной попытки.
    /// </summary>
    public void EndPod(bool close)
    {
        // Busy is cleared even on failure so the courier can retry or close.
        PodBusy = false;
        if (!close) return;
        PodOrderId = null;
        SelectedOrderId = null;
    }

    /// <summary>
    /// Пересчёт открытого назначения по каждому состоянию ленты: изменение цели POD закрывает его,
    /// смена назначения (<c>HandedOver</c>/<c>Unassigned</c>) выбрасывает к спискам и гасит
    /// открытый POD.
    /// </summary>
    public CourierNotice? Sync(CourierUiState ui, long nowMs)
    {
        // A changed POD target closes POD even mid-collection and clears the busy flag, unlike the
        // assignment-loss path below.
        if (PodOrderId != null
            && CourierAssignments.PodTargetOf(PodOrderId, ui.Orders, ui.MySub, nowMs).ClosedBecauseChanged)
        {
            PodOrderId = null;
            PodBusy = false;
            return CourierNotice.LifecycleChanged;
        }

        OpenOrderWatch w = CourierAssignments.WatchOpenOrder(
            _opened, PodOrderId ?? SelectedOrderId, ui.Orders, ui.MySub);

        // Пока учёт наличных в полёте, потерю назначения не обрабатываем — исход сообщит сам ответ.
        if (w.Loss != AssignmentLoss.None && PodBusy)
            return null;

        _opened = w.Opened;
        switch (w.Loss)
        {
            case AssignmentLoss.HandedOver:
                PodOrderId = null;
                SelectedOrderId = null;
                return CourierNotice.HandedOver;
            case AssignmentLoss.Unassigned:
                PodOrderId = null;
                SelectedOrderId = null;
                return CourierNotice.Unassigned;
            default:
                return null;
        }
    }

    /// <summary>
    /// Показ отложенного диплинка: открывает карточку заказа или возвращает причину,
    /// по которой заказ недоступен.
    /// </summary>
    public CourierDeepLink.UnavailableReason? PresentDeepLink(CourierController controller)
    {
        // PodBusy is passed so the controller can hold the link back while a collection is in
        // flight.
        switch (controller.ConsumeDeepLinkForPresentation(PodBusy))
        {
            case CourierDeepLink.Effect.Open o:
                // Opening a link drops any open POD so the new card is not covered by another
                // order's POD.
                PodOrderId = null;
                SelectedOrderId = o.OrderId;
                return null;
            case CourierDeepLink.Effect.Unavailable u:
                return u.Reason;
            default:
                return null;
        }
    }

    /// <summary>Выход из сессии — экран без выбора, без незавершённого учёта.</summary>
    public void Reset()
    {
        SelectedOrderId = null;
        PodOrderId = null;
        PodBusy = false;
        _opened = null;
    }
}
