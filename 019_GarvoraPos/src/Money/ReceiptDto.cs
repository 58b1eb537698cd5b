using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// Сводка полученной платежной карты на чеке (для сверки с эквайрингом). Wire: <c>{cardBrand,last4}</c>.
/// </summary>
public sealed record ReceiptTerminal
{
    /// <summary>
    /// Both Terminal fields may be null on their own, so a card summary can carry just a brand,
    /// just the last digits, or neither.
    /// </summary>
    public string? CardBrand { get; init; }                 // платёжная система (VISA/Mastercard/…); null — если не распознана
    public string? Last4 { get; init; }                     // последние 4 цифры PAN; null — если нет
}

/// <summary>
/// Касса + фискаль + аудит — документ, проецируется в таблицу <c>receipts</c>. Единый тип продажи
/// и <c>refund</c> (<see cref="Type"/>); возврат указывает исходный чек (<see cref="OriginalReceiptId"/>) и
/// причину (<see cref="Reason"/>). Сумма совместной оплаты — в <see cref="Payments"/>.
/// </summary>
public sealed record Receipt
{
    public required string Id { get; init; }
    public int Number { get; init; }                       // порядковый № в курсоре (PK схемы)
    /// <summary>
    /// Kept as a wire string and not as ReceiptType. ReceiptWire writes "refund", "prepayment" or
    /// "sale", so any other enum value also ends up stored as "sale".
    /// </summary>
    public string Type { get; init; } = "sale";             // sale | refund
    public required string LocationId { get; init; }
    public string? OrderId { get; init; }
    public string? OrderNumber { get; init; }               // денорм. понятного номера заказа: для поиска/списка продаж
    public string? ShiftId { get; init; }
    public required CashierRef Cashier { get; init; }       // продавец: id (FK) + name (денорм. для печати/таблицы)
    public required string IssuedAt { get; init; }
    public required string Date { get; init; }
    public string? Currency { get; init; }
    public double Subtotal { get; init; }                    // до скидки
    public double ServiceFee { get; init; }
    public double Tip { get; init; }
    public double Total { get; init; }
    /// <summary>
    /// An empty string here means no method was set; PayMethodOf maps it to Other, because it trims
    /// and lower-cases first and then matches no known value.
    /// </summary>
    public string PayMethod { get; init; } = "";              // легаси/денорм. — главный метод (см. Payments)
    /// <summary>
    /// Received and Change are nullable, so a payment that needs no change can leave both unset
    /// instead of storing zero.
    /// </summary>
    public double? Received { get; init; }                   // для сдачи
    public double? Change { get; init; }
    public string? TerminalTransactionId { get; init; }       // ref эквайринга
    public string? OriginalReceiptId { get; init; }           // для refund
    public string? Reason { get; init; }                      // для refund
    /// <summary>
    /// Defaults to an empty array, so a receipt built without lines still serializes Items as an
    /// empty list and not as null.
    /// </summary>
    public IReadOnlyList<ReceiptItem> Items { get; init; } = Array.Empty<ReceiptItem>();
    public ReceiptAudit? Audit { get; init; }
    public ReceiptDiscount? Discount { get; init; }
    public bool? Pending { get; init; }
    public string? ClientKey { get; init; }                   // client_key = tg-<id>
    public string? TableLabel { get; init; }                  // человеческая метка стола, в строку чека
    public ReceiptTerminal? Terminal { get; init; }          // сводка карты для сверки с эквайрингом
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can iterate a receipt with no split
    /// payments without a null check; PayMethod then holds the main method on its own.
    /// </summary>
    public IReadOnlyList<PaymentShare> Payments { get; init; } = Array.Empty<PaymentShare>(); // дерево оплат{kind|payerId}
    public IReadOnlyList<ReceiptPaymentAdjustment> PaymentAdjustments { get; init; } = Array.Empty<ReceiptPaymentAdjustment>();
    public ReceiptVoid? Void { get; init; }
    public double PaperRounding { get; init; }
    public DonationLine? PaperDonation { get; init; }
}

/// <summary>A later tender switch on a sale: Amount moved From one pay mode To another.</summary>
public sealed record ReceiptPaymentAdjustment(string From, string To, double Amount, string? IssuedAt, string? Reason);

/// <summary>The void stamp of a receipt (wire <c>void</c>).</summary>
public sealed record ReceiptVoid
{
    public string? OpId { get; init; }
}

/// <summary>
/// Преобразование платёжного метода и типа чека в wire-строки и обратно.
/// </summary>
public static class ReceiptWire
{
    /// <summary>Платёжный метод чека → wire-строка.</summary>
    public static string Wire(this ReceiptPayMethod m) => m switch
    {
        ReceiptPayMethod.Cash => "cash",
        ReceiptPayMethod.Card => "card",
        ReceiptPayMethod.GiftCard => "giftcard",
        ReceiptPayMethod.Debt => "debt",
        _ => "other"
    };

    /// <summary>Wire-строка → платёжный метод; неизвестное → <see cref="ReceiptPayMethod.Other"/>.</summary>
    public static ReceiptPayMethod PayMethodOf(string? wire) => wire?.Trim().ToLowerInvariant() switch
    {
        "cash" => ReceiptPayMethod.Cash,
        "card" => ReceiptPayMethod.Card,
        "giftcard" => ReceiptPayMethod.GiftCard,
        "debt" => ReceiptPayMethod.Debt,
        _ => ReceiptPayMethod.Other
    };

    /// <summary>Тип документа → wire-строка.</summary>
    public static string Wire(this ReceiptType t) => t switch { ReceiptType.Refund => "refund", ReceiptType.Prepayment => "prepayment", _ => "sale" };
}

/// <summary>
/// Позиция возврата: какая строка оригинального чека и какое количество. Вход <c>refundCheck</c> —
/// ТОЛЬКО выбранное (и по составу, и по количеству): строку с qty 0 просто не передают.
/// <see cref="Idx"/> — индекс в <c>original.Items</c> (строки одного чека различимы ТОЛЬКО индексом:
/// дубликаты имён, модификаторов и цен идентичны — отдельного id у строки нет).
/// Wire: <c>{idx,qty}</c>.
/// </summary>
public sealed record RefundLineInput(int Idx, double Qty);
