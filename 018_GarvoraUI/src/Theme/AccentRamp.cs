namespace Garvora.UI.Theme;

/// <summary>
/// The seven accent tints of a palette (accent, three light steps, three dark
/// steps) as a single typed object. Light steps are the accent mixed towards
/// white; the darkest step is the second dark tint mixed towards black.
/// </summary>
public sealed record AccentRamp(
	uint Accent,
	uint Light1,
	uint Light2,
	uint Light3,
	uint Dark1,
	uint Dark2,
	uint Dark3)
{
	/// <summary>Brand ramp: accent <c>#10B981</c>.</summary>
	public static AccentRamp Brand { get; } = From(0x10B981, dark1: 0x059669, dark2: 0x047857);

	/// <summary>Kitchen ramp: accent <c>#059669</c>.</summary>
	public static AccentRamp Kitchen { get; } = From(0x059669, dark1: 0x059669, dark2: 0x047857);

	/// <summary>Pick the ramp for a surface from its effective palette.</summary>
	public static AccentRamp For(GarvoraPalette palette) =>
		palette == GarvoraPalette.Kitchen ? Kitchen : Brand;

	/// <summary>Linear per-channel blend of two RGB colours.</summary>
	public static uint Mix(uint a, uint b, double t)
	{
		static uint Ch(uint c, int shift) => (c >> shift) & 0xFFu;
		// Math.Round rounds halves to even: green 0xB9 mixed 25% towards white gives 185 + 70 ×
		// 0.25 = 202.5, stored as 202.
		uint Blend(int shift) => (uint)Math.Round(Ch(a, shift) + ((double)Ch(b, shift) - Ch(a, shift)) * t);
		return (Blend(16) << 16) | (Blend(8) << 8) | Blend(0);
	}

	public static double Luminance(uint rgb)
	{
		static double Lin(uint c)
		{
			double v = c / 255.0;
			// Linearises an sRGB channel; the darkest values use the straight segment instead of
			// the power curve.
			return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
		}
		return (0.2126 * Lin((rgb >> 16) & 0xFF))
			+ (0.7152 * Lin((rgb >> 8) & 0xFF))
			+ (0.0722 * Lin(rgb & 0xFF));
	}

	public static double Contrast(uint a, uint b)
	{
		double la = Luminance(a), lb = Luminance(b);
		// The ratio runs from 1 to 21 and ignores argument order; white on black gives 1.05 / 0.05
		// = 21.
		return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
	}

	private static AccentRamp From(uint accent, uint dark1, uint dark2) =>
		new(
			accent,
			Light1: Mix(accent, 0xFFFFFF, 0.25),
			Light2: Mix(accent, 0xFFFFFF, 0.50),
			Light3: Mix(accent, 0xFFFFFF, 0.70),
			Dark1: dark1,
			Dark2: dark2,
			Dark3: Mix(dark2, 0x000000, 0.30));
}
