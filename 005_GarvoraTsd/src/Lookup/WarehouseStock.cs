namespace Garvora.Tsd.Lookup;

/// <summary>
/// Запас товара на одном складе: количество, резерв и доступный остаток.
/// </summary>
public sealed record WarehouseStock(
    string WhId,
    string? Name,
    double Qty,
    double Reserved,
    double Available,
    bool Current = false,
    double? Price = null,
    string? Currency = null);

/// <summary>Партия (серия) товара на складе: срок годности и наличие.</summary>
public sealed record LotInfo(string WhId, string LotCode, string? Expiry, double? Qty, string? Unit);
