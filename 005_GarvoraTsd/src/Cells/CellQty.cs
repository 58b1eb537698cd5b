namespace Garvora.Tsd.Cells;

/// <summary>One cell's held quantity.</summary>
public sealed record CellQty(string Code, double Qty);

/// <summary>One product's held quantity.</summary>
public sealed record ProductQty(string ProductId, double Qty);
