namespace Garvora.Pos.Money.Paper;

/// <summary>Purchased item on a gift-card handoff.</summary>
public sealed record VoucherItem(string Name, double Qty, double LineTotal, string? Options = null);
