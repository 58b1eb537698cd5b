namespace Garvora.Pos.Catalog;

/// <summary>
/// The display width of one menu label, for the first-row fit.
/// </summary>
public readonly record struct PosFitItem(string Id, double Width);

/// <summary>
/// Label ids split by the first-row fit into Row and Overflow.
/// </summary>
public sealed record PosRowFit(IReadOnlyList<string> Row, IReadOnlyList<string> Overflow);
