namespace Garvora.Pos.Service.StockReserve;

/// <summary>One basket/cart line as the guard sees it — itemId + variantId
/// make up the SKU identity.</summary>
public sealed record PosReserveGuardLine(string ItemId, string VariantId, double Quantity, string Name)
{
    /// <summary>
    /// Lines with the same item and variant share one SKU; the guard takes the first such line's
    /// name.
    /// </summary>
    public string Sku => PosStockReserve.LineSku(ItemId, VariantId);
}

/// <summary>The page wires its own dialog calls here — Confirm and Alert differ in
/// wording and buttons (a confirmation vs a "cannot be sold" notice).</summary>
public sealed record PosReserveGuardUi(
    Func<string, string, string, string, Task<bool>> Confirm,
    Func<string, string, Task> Alert);
