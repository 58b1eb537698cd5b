namespace Garvora.Pos.Money;

/// <summary>What a return produces out of what came back.</summary>
public enum RefundMode {
    /// <summary>The money goes back; nothing is substituted.</summary>
    Refund,
    /// <summary>
    /// The returned lines are exchanged for substitutes.
    /// </summary>
    Exchange,
}

/// <summary>The two receipt forms an unfinished sale can hold.</summary>
public enum StandaloneReceiptKind {
    /// <summary>
    /// Only these two receipt forms can be held by an unfinished sale.
    /// </summary>
    DebtRepayment,
    GiftCardSale,
}
