namespace Garvora.Pos.Money;

/// <summary>Receipt document type.</summary>
public enum ReceiptType {
    /// <summary>
    /// A refund is its own receipt type, not a negative sale.
    /// </summary>
    Sale,
    Refund,
    Prepayment,
}

/// <summary>Payment method the receipt is grouped under.</summary>
public enum ReceiptPayMethod {
    /// <summary>
    /// Receipts are grouped under one of these methods.
    /// </summary>
    Cash,
    Card,
    Other,
    /// <summary>A gift card.</summary>
    GiftCard,
    /// <summary>A customer debt.</summary>
    Debt,
}

/// <summary>The history screen's period filter.</summary>
public enum ReceiptPeriod { All, Today, Yesterday, Week, Month, Custom }

/// <summary>Receipt refund state.</summary>
public enum RefundState {
    /// <summary>Never refunded.</summary>
    None,
    /// <summary>Part of the amount came back; more can follow.</summary>
    Partial,
    /// <summary>Fully refunded; nothing remains to take back.</summary>
    Full,
}
