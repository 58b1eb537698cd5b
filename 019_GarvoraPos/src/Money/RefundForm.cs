namespace Garvora.Pos.Money;

/// <summary>
/// Every computation behind the refund dialog, kept apart from the dialog so it tests without
/// a fiscal device or a UI: the quantity toward each line, the whole-receipt
/// verdict, the money returned, and whether a wanted exchange still fits.
/// </summary>
public sealed record RefundForm(
    IReadOnlyDictionary<int, double> Remaining,
    IReadOnlyDictionary<int, double> Wanted,
    bool Full,
    bool HadPriorRefunds,
    double Total,
    int? ExceededLine,
    bool Restock,
    ReceiptPayMethod DefaultMethod)
{
    /// <summary>
    /// The form for what the quantity boxes now read. Blank or zero means the
    /// line is not this refund; past what the receipt can still give it is
    /// flagged, and the refund cannot go through until it is corrected.
    /// </summary>
    public static RefundForm Of(
        Receipt target,
        IReadOnlyList<Receipt> receipts,
        IReadOnlyDictionary<int, string> qtyText,
        bool? restockManual = null,
        Func<string, string>? catalogItemType = null)
    {
        // A null list is read as no receipts at all.
        IReadOnlyList<Receipt> all = receipts ?? [];
        IReadOnlyDictionary<int, double> remaining = ReceiptsMath.RemainingByLine(target, all);

        var wanted = new Dictionary<int, double>();
        foreach ((int line, string text) in qtyText)
        {
            double q = ReceiptsMath.ParseRefundQty(text);
            // Only positive quantities count, so a blank, zero or negative box leaves the line out
            // of Wanted and out of every check below.
            if (q > 0) wanted[line] = q;
        }

        // An empty entry is never a whole-receipt return, so the full verdict needs at least one
        // wanted line.
        bool full = wanted.Count > 0 && ReceiptsMath.IsFullRefund(target, wanted, remaining);
        bool had = ReceiptsMath.RefundStateOf(target, all) != RefundState.None;
        double total = ReceiptsMath.RefundTotal(target, wanted, full, had);
        int? exceeded = ReceiptsMath.LineExceedingRemaining(wanted, remaining);
        // A cashier's explicit choice always wins; only without one is the default worked out from
        // the wanted lines.
        bool restock = restockManual ?? RefundRestock.DefaultFor(target, wanted.Keys.ToHashSet(), catalogItemType);
        // Any stored method other than Card, unreadable ones included, defaults to Cash.
        var method = ReceiptWire.PayMethodOf(target.PayMethod) == ReceiptPayMethod.Card
            ? ReceiptPayMethod.Card
            : ReceiptPayMethod.Cash;
        return new RefundForm(remaining, wanted, full, had, total, exceeded, restock, method);
    }

    /// <summary>Whether Confirm is live, given whether a refund is already open.</summary>
    public bool CanConfirm(bool busy) => !busy && Wanted.Count > 0 && ExceededLine is null;
}

/// <summary>
/// One not-listed item on a manual return. Quantity and price are kept as the
/// text the cashier typed, so the number that is shipped and the number that is
/// signed are the same expression rather than two parses that could disagree.
/// </summary>
public sealed record NoReceiptLine(
    string Key,
    string Name,
    string QtyText = "1",
    string PriceText = "",
    string? ItemId = null,
    string? VariantId = null,
    double? CatalogPrice = null,
    string? ItemType = null)
{
    /// <summary>
    /// A line with no item id is free text, not a catalog item.
    /// </summary>
    public bool Free => string.IsNullOrWhiteSpace(ItemId);
    public double Qty => RefundNoReceipt.ParseNumber(QtyText);
    public double UnitPrice => RefundNoReceipt.ParseNumber(PriceText);
}

public sealed record NoReceiptCatalogItem(string Id, string Name, double Price, string? VariantId = null,
    IReadOnlyList<string>? Codes = null, string? ItemType = null)
{
    public IReadOnlyList<string> AllCodes => Codes ?? [];
}

/// <summary>
/// How far a manual return got. Every step that put money back records itself
/// here, so a half-finished return cannot be taken a second time on the same
/// receipt and each half can be redone on its own.
/// </summary>
public sealed record NoReceiptProgress(
    Receipt Refund,
    string CashOpId,
    string FiscalOpId,
    bool RiskRecorded = false,
    bool CashDone = false,
    bool FiscalDone = false)
{
    /// <summary>
    /// Each half is flagged on its own, so a retry redoes only what is still false.
    /// </summary>
    public bool Complete => CashDone && FiscalDone;
}
