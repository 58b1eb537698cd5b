namespace Garvora.Tsd.Shell;

/// <summary>
/// Hostitelská aplikace shellu. <c>Vertical</c> je volitelné upřesnění, podle kterého se skládá menu.
/// </summary>
public sealed record TsdHost(string App, string? Vertical = null);
