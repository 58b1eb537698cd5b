namespace Garvora.Business.Notify;

/// <summary>Вид push-рассылки.</summary>
public enum PushKind
{
    /// <summary>Бронирования.</summary>
    Reservation,
    /// <summary>Заказы.</summary>
    Order,
    /// <summary>Заявки.</summary>
    Lead,
}
