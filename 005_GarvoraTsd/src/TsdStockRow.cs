namespace Garvora.Tsd;

/// <summary>One stock balance row: a product's available quantity, with an optional timestamp.</summary>
public sealed record TsdStockRow(string ProductId, double Qty, string? At = null);
