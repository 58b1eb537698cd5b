using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>Снимок заказа.</summary>
public sealed record OrderFile : WireModel
{
    /// <summary>Идентификатор заказа (UUID).</summary>
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    /// <summary>Номер заказа для человека.</summary>
    [JsonPropertyName("orderNumber")]
    public int? OrderNumber { get; set; }

    /// <summary>Заведение.</summary>
    [JsonPropertyName("locationId")]
    public string? LocationId { get; set; }

    /// <summary>Пользователь, открывший сессию.</summary>
    [JsonPropertyName("userId")]
    public string? UserId { get; set; }

    /// <summary>Позиции заказа.</summary>
    [JsonPropertyName("items")]
    public List<OrderItem> Items { get; set; } = [];

    /// <summary>Время создания заказа (ISO-8601 UTC).</summary>
    [JsonPropertyName("createdAt")]
    public string? CreatedAt { get; set; }

    /// <summary>Время последнего изменения заказа (ISO-8601 UTC).</summary>
    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; set; }

    /// <summary>Счётчик правок заказа.</summary>
    [JsonPropertyName("orderRevision")]
    public long? OrderRevision { get; set; }

    /// <summary>Статус заказа.</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>Итог к оплате.</summary>
    [JsonPropertyName("totalAmount")]
    public double TotalAmount { get; set; }

    /// <summary>Сумма неподтверждённых позиций.</summary>
    [JsonPropertyName("unconfirmedAmount")]
    public double UnconfirmedAmount { get; set; }

    /// <summary>Валюта заведения.</summary>
    [JsonPropertyName("currency")]
    public string? Currency { get; set; }

    /// <summary>Время открытия сессии заказа (ISO-8601 UTC).</summary>
    [JsonPropertyName("sessionStart")]
    public string? SessionStart { get; set; }

    /// <summary>QR-код столика.</summary>
    [JsonPropertyName("qrCode")]
    public string? QrCode { get; set; }

    /// <summary>Название QR-кода столика.</summary>
    [JsonPropertyName("qrCodeName")]
    public string? QrCodeName { get; set; }

    /// <summary>Вызов официанта.</summary>
    [JsonPropertyName("waiterCall")]
    public WaiterCall? WaiterCall { get; set; }

    /// <summary>Время оплаты (ISO-8601 UTC).</summary>
    [JsonPropertyName("paidAt")]
    public string? PaidAt { get; set; }

    /// <summary>Время отмены (ISO-8601 UTC).</summary>
    [JsonPropertyName("cancelledAt")]
    public string? CancelledAt { get; set; }

    /// <summary>Идентификатор заказа-преемника.</summary>
    [JsonPropertyName("supersededBy")]
    public string? SupersededBy { get; set; }

    /// <summary>Сведения о заказе, в который объединён этот.</summary>
    [JsonPropertyName("mergedInto")]
    public OrderMergedInto? MergedInto { get; set; }

    /// <summary>Код способа получения заказа.</summary>
    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    /// <summary>Идентификатор типа заказа.</summary>
    [JsonPropertyName("orderTypeId")]
    public string? OrderTypeId { get; set; }

    /// <summary>Человекочитаемое название типа заказа.</summary>
    [JsonPropertyName("orderTypeName")]
    public string? OrderTypeName { get; set; }

    /// <summary>Покупатель.</summary>
    [JsonPropertyName("customer")]
    public OrderCustomer? Customer { get; set; }

    /// <summary>Доставка.</summary>
    [JsonPropertyName("delivery")]
    public OrderDelivery? Delivery { get; set; }

    /// <summary>Самовывоз.</summary>
    [JsonPropertyName("pickup")]
    public OrderPickup? Pickup { get; set; }

    /// <summary>Приборы.</summary>
    [JsonPropertyName("cutlery")]
    public JsonNode? Cutlery { get; set; }

    /// <summary>Полка выдачи.</summary>
    [JsonPropertyName("pickupShelf")]
    public JsonNode? PickupShelf { get; set; }

    /// <summary>Способ оплаты.</summary>
    [JsonPropertyName("paymentMethod")]
    public string? PaymentMethod { get; set; }

    /// <summary>Состояние оплаты.</summary>
    [JsonPropertyName("paymentStatus")]
    public string? PaymentStatus { get; set; }

    /// <summary>Общий комментарий заказа от гостя.</summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>Чаевые.</summary>
    [JsonPropertyName("tipAmount")]
    public double TipAmount { get; set; }

    /// <summary>Сервисный сбор.</summary>
    [JsonPropertyName("serviceFee")]
    public ServiceFee? ServiceFee { get; set; }

    /// <summary>Режим обслуживания.</summary>
    [JsonPropertyName("serviceMode")]
    public string? ServiceMode { get; set; }

    /// <summary>Имя счёта.</summary>
    [JsonPropertyName("tabName")]
    public string? TabName { get; set; }

    /// <summary>Официант.</summary>
    [JsonPropertyName("waiter")]
    public OrderWaiter? Waiter { get; set; }

    /// <summary>Время оформления заказа (ISO-8601 UTC).</summary>
    [JsonPropertyName("placedAt")]
    public string? PlacedAt { get; set; }

    /// <summary>Способ создания заказа.</summary>
    [JsonPropertyName("createdVia")]
    public string? CreatedVia { get; set; }

    /// <summary>Источник заказа.</summary>
    [JsonPropertyName("source")]
    public string? Source { get; set; }

    /// <summary>Идентификатор вызова.</summary>
    [JsonPropertyName("callId")]
    public string? CallId { get; set; }

    /// <summary>Канал заказа.</summary>
    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    /// <summary>Признак выдачи заказа.</summary>
    [JsonPropertyName("handedOver")]
    public bool? HandedOver { get; set; }

    /// <summary>Время выдачи заказа (ISO-8601 UTC).</summary>
    [JsonPropertyName("handedOverAt")]
    public string? HandedOverAt { get; set; }

    /// <summary>Сумма скидки.</summary>
    [JsonPropertyName("discountAmount")]
    public double? DiscountAmount { get; set; }

    /// <summary>Скидка на чек.</summary>
    [JsonPropertyName("checkDiscount")]
    public OrderCheckDiscount? CheckDiscount { get; set; }

    /// <summary>Скидка по купону.</summary>
    [JsonPropertyName("couponDiscount")]
    public double? CouponDiscount { get; set; }

    /// <summary>Журнал POS.</summary>
    [JsonPropertyName("posLog")]
    public JsonArray? PosLog { get; set; }

    /// <summary>Курьер.</summary>
    [JsonPropertyName("courier")]
    public OrderCourier? Courier { get; set; }

    /// <summary>Оплата через POS.</summary>
    [JsonPropertyName("posPayment")]
    public OrderPosPayment? PosPayment { get; set; }

    /// <summary>Оплаченная сумма в минорных единицах.</summary>
    [JsonPropertyName("paidAmountMinor")]
    public double? PaidAmountMinor { get; set; }

    /// <summary>Налоги.</summary>
    [JsonPropertyName("tax")]
    public OrderTaxStamp? Tax { get; set; }

    /// <summary>Сбор за упаковку.</summary>
    [JsonPropertyName("packagingFee")]
    public OrderPackagingFee? PackagingFee { get; set; }

    /// <summary>Корпоративные сведения.</summary>
    [JsonPropertyName("corporate")]
    public OrderCorporate? Corporate { get; set; }

    /// <summary>Число гостей.</summary>
    [JsonPropertyName("guests")]
    public int? Guests { get; set; }

    /// <summary>Отметка отправки на кухню.</summary>
    [JsonPropertyName("kitchenFireAt")]
    public JsonNode? KitchenFireAt { get; set; }

    /// <summary>Сведения о повторной кухонной печати.</summary>
    [JsonPropertyName("kitchenReprint")]
    public JsonNode? KitchenReprint { get; set; }

    /// <summary>Обслуживание в зале.</summary>
    [JsonPropertyName("dineIn")]
    public OrderPickup? DineIn { get; set; }
}
