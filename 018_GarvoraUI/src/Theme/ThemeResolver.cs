using Garvora.UI.Preferences;

namespace Garvora.UI.Theme;

/// <summary>
/// Pure API for choosing which Garvora colour map (dark vs light) applies and
/// for reading those maps, without touching Application.Current. Lets an app
/// theme its own XAML surfaces (custom window chrome, dialogs) from one
/// source of truth and re-theme them when the choice flips.
/// </summary>
/// <remarks>
/// The Dark choice resolves to the dark map, Light to the light map, System
/// to the reported OS setting (see <see cref="IsDark"/>). The Kitchen palette
/// is always dark.
/// </remarks>
public static class ThemeResolver
{
	/// <summary>
	/// Effective dark/light for the given choice. Light and Dark are explicit;
	/// System follows <paramref name="systemIsDark"/>.
	/// </summary>
	public static bool IsDark(
		ThemeChoice choice,
		bool systemIsDark,
		GarvoraPalette palette = GarvoraPalette.Brand) =>
		// Kitchen is a dedicated dark board: it is dark regardless of the
		// persisted Light/Dark choice (same reasoning that makes it ignore the
		// OS). Focusing the KDS window is an explicit "use the dark theme".
		palette == GarvoraPalette.Kitchen ||
		choice switch
		{
			ThemeChoice.Light => false,
			ThemeChoice.Dark => true,
			_ => systemIsDark,
		};

	/// <summary>
	/// The semantic token → colour map for the chosen variant, in base ramp
	/// order. The caller swaps these into its own theme resource dictionary.
	/// For Kitchen the mapped keys are replaced by the KitchenMap surface remaps.
	/// </summary>
	public static IEnumerable<(string Key, string Hex)> Aliases(
		bool dark,
		GarvoraPalette palette = GarvoraPalette.Brand)
	{
		// Yields exactly one pair per ThemePairs entry, in that order, so callers can overwrite
		// keys in place.
		foreach (var (key, light, darkHex) in GarvoraTokens.ThemePairs)
		{
			// Kitchen replaces only keys listed in KitchenMap; any other key keeps its light or
			// dark value.
			if (palette == GarvoraPalette.Kitchen && KitchenMap.TryGetValue(key, out var kit))
			{
				// Here the second item is a Kitchen token name, not a hex colour, and the dark
				// flag is not consulted.
				yield return (key, kit);
			}
			else
			{
				yield return (key, dark ? darkHex : light);
			}
		}
	}

	/// <summary>
	/// Keys must match ThemePairs keys exactly, since the default string comparer is
	/// case-sensitive.
	/// </summary>
	private static readonly Dictionary<string, string> KitchenMap = new()
	{
		["Garvora.Brand.Brand"] = "Garvora.Kitchen.Emerald",
		["Garvora.Brand.Info"] = "Garvora.Kitchen.Sky",
		["Garvora.Brand.Bg"] = "Garvora.Kitchen.Bg",
		["Garvora.Brand.Surface"] = "Garvora.Kitchen.Surface",
		["Garvora.Brand.SurfaceAlt"] = "Garvora.Kitchen.SurfaceAlt",
		["Garvora.Brand.Border"] = "Garvora.Kitchen.Border",
		["Garvora.Brand.TextPrimary"] = "Garvora.Kitchen.TextPrimary",
		["Garvora.Brand.TextMuted"] = "Garvora.Kitchen.TextMuted",
		["Garvora.Brand.TextFaint"] = "Garvora.Kitchen.TextFaint",
	};
}
