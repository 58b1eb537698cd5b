using Garvora.Orders.Hall;

namespace Garvora.Pos.Scale;

/// <summary>A sell-by-weight request: the menu item, its name and the price per kg.</summary>
public sealed record PosWeighRequest(CdnMenuItem Item, string Name, double PricePerKg);
