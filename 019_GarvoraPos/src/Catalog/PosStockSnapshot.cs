using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>An item's total stock in one warehouse, as the catalog stock map carries it: quantity in the item's unit, and in whole
/// portions when it comes in per‑piece parts.</summary>
public sealed record PosStockSnapshot(
    string? WarehouseId,
    IReadOnlyDictionary<string, double> Qty,
    IReadOnlyDictionary<string, double> Portions,
    long LoadedAtMs,
    string? UpdatedAt = null);

/// <summary>A tile's stock figure: the quantity, its unit, and whether it counts portions.</summary>
public sealed record PosItemStock(double Qty, string Unit, bool Portions);
