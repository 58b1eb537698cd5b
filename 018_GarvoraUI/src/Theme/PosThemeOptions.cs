namespace Garvora.UI.Theme;

/// <summary>
/// The POS theme variants as typed data: layout, density, motion, tile radius
/// and kit-tone sync. <see cref="Default"/> is touch layout with the default
/// tile radius and the kit tone synced.
/// </summary>
public sealed record PosThemeOptions(
	bool Touch = true,
	bool Large = false,
	bool ReduceMotion = false,
	double? TileRadius = null,
	bool SyncKitTone = true)
{
	/// <summary>
	/// One shared immutable instance; derive variants with a with-expression.
	/// </summary>
	public static PosThemeOptions Default { get; } = new();
}
