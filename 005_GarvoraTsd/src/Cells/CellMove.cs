namespace Garvora.Tsd.Cells;

/// <summary>
/// Relocation of a product's quantity from one cell (<c>From</c>) to another (<c>To</c>).
/// </summary>
public sealed record CellMove(string ProductId, string From, string To, double Qty);
