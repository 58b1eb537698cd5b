namespace Garvora.Orders.Bill;

/// Print + cloud fiscal read-body shared by cashier settle and the table-page host.
public sealed record BillData(
    BillHeader                        Header,
    string?                           Currency,
    IReadOnlyList<BillLine>           Lines,
    double                            Subtotal,
    double                            Discount,
    double                            ServiceFee,
    double                            Tip,
    double?                           Total,
    double                            Paid,
    double?                           Due,
    bool                              PaymentComplete,
    string?                           PrecheckAt,
    double                            DeliveryFee             = 0,
    IReadOnlyList<GuestBillDiff>?     GuestBillDiffs          = null,
    double                            Tax                     = 0,
    string?                           TaxCaption              = null,
    double                            Packaging               = 0,
    int                               PackagingQty            = 0,
    /// <summary>Fiscal line name (Web locations list, falls back to Ambalaj).</summary>
    string?                           PackagingName           = null);

