namespace Garvora.Orders.Pay;

/// <summary>
/// Input for one fiscal receipt: the domain, the local order id and location, the
/// fiscal item lines, the monetary breakdown and the optional cheque extensions.
/// </summary>
/// <param name="Domain">The organisation domain the receipt is issued in.</param>
/// <param name="OrderId">The local order this fiscal receipt belongs to.</param>
/// <param name="LocationId">The local site the order was placed at.</param>
/// <param name="Items">Fiscal item lines.</param>
/// <param name="Subtotal">Goods subtotal before the service charge.</param>
/// <param name="ServiceFee">Fee charged on top.</param>
/// <param name="Tip">Tip charged on top.</param>
/// <param name="Total">Grand total actually charged.</param>
/// <param name="PaymentMethod">Payment method label.</param>
/// <param name="Currency">ISO 4217 code when it isn't the local currency, else null.</param>
/// <param name="Received">Cash tendered.</param>
/// <param name="Change">Cash returned to the customer.</param>
/// <param name="ShiftId">Shift this cheque belongs to.</param>
/// <param name="CashierSub">Cashier who rang the sale.</param>
/// <param name="Discount">Receipt-level discount, if the bill carries one.</param>
/// <param name="OrderPayments">Split-payment shares, when payment is split.</param>
/// <param name="ServiceFeeLineName">Name of the fiscal service-charge line.</param>
/// <param name="Rest">Restaurant-scenario fiscal extensions.</param>
/// <param name="TimeoutMs">Timeout of the fiscal call in milliseconds.</param>
/// <param name="Tax">Optional tax settings for the cheque.</param>
/// <param name="TableLabel">Optional table label.</param>
/// <param name="CheckDiscountMinor">A check-level discount in minor currency units (0 = none).</param>
/// <param name="Packaging">One fiscal packaging line (name, qty, unit price in currency units).</param>
/// <param name="Delivery">One fiscal delivery fee line (name, amount in currency units).</param>
public sealed record IssueRemoteReceiptInput(
    string Domain,
    string OrderId,
    string LocationId,
    IReadOnlyList<ReceiptItemInput> Items,
    double Subtotal,
    double ServiceFee,
    double Tip,
    double Total,
    string PaymentMethod,
    string? Currency = null,
    double? Received = null,
    double? Change = null,
    string? ShiftId = null,
    string? CashierSub = null,
    ReceiptDiscountInfo? Discount = null,
    IReadOnlyList<PaymentShare>? OrderPayments = null,
    string ServiceFeeLineName = "Service charge",
    RestSaleFiscal? Rest = null,
    int TimeoutMs = 20000,
    System.Text.Json.Nodes.JsonObject? Tax = null,
    string? TableLabel = null,
    long CheckDiscountMinor = 0,
    FiscalPackagingLine? Packaging = null,
    FiscalDeliveryLine? Delivery = null);

/// <param name="Name">Delivery fee display name.</param>
/// <param name="Amount">Fee amount in currency units.</param>
public sealed record FiscalDeliveryLine(
    string Name,
    double Amount)
{
    /// <summary>
    /// Builds the fiscal item line, or null when the fee is not a positive amount.
    /// </summary>
    public FiscalItemLine? FiscalLine(bool subjectSign = false)
    {
        // NaN and infinities are rejected before scaling, so only finite amounts reach the
        // long-to-int narrowing below.
        if (!double.IsFinite(Amount)) return null;
        // The amount is scaled to minor units, so 12.345 becomes 1234 or 1235 depending on
        // RoundLong; the cast to int wraps silently for amounts beyond the int range.
        var tiyins = (int)Garvora.Orders.Bill.BillMoney.RoundLong(Amount * 100);
        // Zero, negative and sub-half-unit fees yield no line, so a 0.004 fee prints nothing.
        if (tiyins <= 0) return null;
        // A delivery fee is always one unit; the subject sign is set only when the caller asks for
        // it.
        return new FiscalItemLine(Name, tiyins, 1, subjectSign ? "service" : null);
    }
}

/// <param name="Name">Packaging line name.</param>
/// <param name="Qty">Packaging quantity.</param>
/// <param name="UnitPrice">Packaging price per single item in currency units.</param>
public sealed record FiscalPackagingLine(string Name, int Qty, double UnitPrice)
{
    /// <summary>Reserved item id for the synthetic packaging line.</summary>
    public const string ReceiptItemId = "__packaging";

    /// <summary>Builds the fiscal item line, or null when no packaging was charged.</summary>
    public FiscalItemLine? FiscalLine()
    {
        // The unit price is rounded to whole minor units before quantity applies, so the fiscal
        // line total is tiyins times Qty; for example 0.125 rounds to 13 (or 12, by RoundLong's
        // rule) and three items make 39 or 36, not the 37.5 of the exact price.
        var tiyins = (int)Garvora.Orders.Bill.BillMoney.RoundLong(UnitPrice * 100);
        if (Qty <= 0 || tiyins <= 0) return null;
        return new FiscalItemLine(Name, tiyins, Qty);
    }

    /// <summary>Builds the receipt item line, or null when no packaging was charged.</summary>
    public ReceiptItemInput? ReceiptItem()
    {
        // The negated comparison also rejects a NaN price, since NaN > 0 is false; the fiscal line
        // has no such check and relies on the rounded tiyins instead.
        if (Qty <= 0 || !(UnitPrice > 0)) return null;
        // Unlike the fiscal line, the receipt total rounds the full product once, so 3 at 0.125
        // gives 0.38 here, which can differ by a minor unit from the fiscal line built from the
        // same record.
        return new ReceiptItemInput(
            ReceiptItemId,
            Name,
            null,
            Qty,
            UnitPrice,
            Garvora.Orders.Bill.BillMoney.RoundLong(UnitPrice * Qty * 100) / 100.0);
    }
}

/// <summary>
/// A receipt-level discount. <paramref name="Amount"/> is its value in currency
/// units; <paramref name="Percent"/> its percentage when it is a percentage rule
/// (null for a fixed amount).
/// </summary>
public sealed record ReceiptDiscountInfo(double Amount, double? Percent = null, string? Kind = null);
