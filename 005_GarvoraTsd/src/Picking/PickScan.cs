/*
 * Scan outcomes in pick mode as a closed union, so callers can switch over exactly these five
 * cases.
 */
namespace Garvora.Tsd.Picking;

/// <summary>
/// Класифікація штрих-коду у pick mode.
/// </summary>
public abstract record PickScan
{
    /// <summary>
    /// The private constructor stops types outside this record from deriving, keeping the case list
    /// closed.
    /// </summary>
    private PickScan() { }

    public sealed record Cell(string Code, string WarehouseId) : PickScan;

    public sealed record Place(string PickListId, int PlaceNo) : PickScan;

    public sealed record Product(string ProductId, string Name, double? Qty, string? Marking) : PickScan;

    public sealed record Unknown(string Code) : PickScan;

    public sealed record Blocked(string Reason) : PickScan;
}
