namespace Garvora.Pos.Money;

/// <summary>
/// What the pad is collecting right now.
/// </summary>
public enum PinPadEntryKind {
    /// <summary>
    /// The pad collects one entry kind at a time.
    /// </summary>
    Pin,
    Badge,
}

/// <summary>
/// Kinds of POS money decision the risk API can record as a typed row.
/// </summary>
public static class PosRiskEventType {
    /// <summary>
    /// These strings are the typed risk rows' names, so a rename changes what the risk API
    /// receives.
    /// </summary>
    public const string ManualDiscount = "manual_discount";
    public const string OrderCancel = "order_cancel";
    public const string ItemVoidAfterSend = "item_void_after_send";
    public const string Refund = "refund";
    public const string DrawerNoSale = "drawer_no_sale";
    public const string ReceiptReprint = "receipt_reprint";
    public const string CashShiftDiscrepancy = "cash_shift_discrepancy";
    /// <summary>
    /// A card payment recorded by hand, apart from a terminal charge.
    /// </summary>
    public const string CardPaymentManual = "card_payment_manual";
    public const string RegisterLock = "register_lock";
    public const string RegisterRetire = "register_retire";
    /// <summary>
    /// A tip read on the card reader that was not recorded.
    /// </summary>
    public const string ReaderTipUnrecorded = "reader_tip_unrecorded";
    public const string LineMove = "line_move";
    public const string MenuItemEdit = "menu_item_edit";
    public const string BarcodeBind = "barcode_bind";
}
