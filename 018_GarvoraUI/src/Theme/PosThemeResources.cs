/*
 * Builds the flat table of keyed resources (colors, radii, thicknesses, effects, fonts, sizes,
 * spacing, padding and press values) from a GarvoraPosTheme and optional PosThemeOptions. For is
 * the entry point: it reads the theme, picks a density (LargeScale or 1) and a touch or compact
 * column, then adds entries in a fixed order using Target, Pill, Round, Shadow and Glow and the
 * static TypeSteps, Spacing and Targets tables. Styles holds the style key names, and the two
 * records at the end carry the shadow and glow input that Shadow and Glow convert.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.UI.Theme
{
    /// <summary>
    /// Creates the Native theme resource table from a theme and layout profile.
    /// </summary>
    public static class PosThemeResources
    {
        public const string UiFont = "Segoe UI Variable Text, Segoe UI";
        public const string MonoFont = "Cascadia Mono, Consolas";
        /// <summary>
        /// Multiplier applied to font sizes and target sizes when the options ask for Large;
        /// otherwise density is 1.
        /// </summary>
        public const double LargeScale = 1.2;
        /// <summary>
        /// Space between a control's edge and its focus ring; it is also part of the focus radius
        /// growth computed in For.
        /// </summary>
        public const double FocusGap = 2;

        public static string ColorKey(string token) => GarvoraPosTheme.ResourceKey(token);

        /// <summary>
        /// Throws ArgumentNullException for a null theme; a null options argument falls back to
        /// PosThemeOptions.Default. Entries are returned in the order they are added.
        /// </summary>
        public static IReadOnlyList<PosResource> For(GarvoraPosTheme theme, PosThemeOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(theme);
            var o = options ?? PosThemeOptions.Default;
            var density = o.Large ? LargeScale : 1;
            // 160 is only the initial capacity; the list still grows if the theme yields more
            // colors.
            var entries = new List<PosResource>(160);
            void Add(string key, PosResourceKind kind, object value) =>
                entries.Add(new PosResource(key, kind, value));

            foreach (var color in theme.Colors())
                Add(ColorKey(color.Key), PosResourceKind.Color, color.Value);
            Add("Pos.RadiusSm", PosResourceKind.Radius, theme.RadiusSm);
            Add("Pos.RadiusMd", PosResourceKind.Radius, theme.RadiusMd);
            Add("Pos.RadiusLg", PosResourceKind.Radius, theme.RadiusLg);
            Add("Pos.RadiusXl", PosResourceKind.Radius, theme.RadiusXl);
            Add("Pos.RadiusPill", PosResourceKind.Radius, theme.RadiusPill);
            // An explicit TileRadius overrides RadiusLg; the same fallback is repeated for the
            // tile focus radius and the stripe margin, so all three stay consistent.
            Add("Pos.Radius.Tile", PosResourceKind.Radius, o.TileRadius ?? theme.RadiusLg);

            // The focus ring is pushed outward by the border plus one, plus FocusGap, and each
            // focus radius grows by the same amount so the ring stays concentric. Example:
            // BorderWidth 1 gives offset 2 and gap 4, so RadiusMd 8 becomes a focus radius of 12.
            var focusOffset = theme.BorderWidth + 1;
            var focusGap = FocusGap + focusOffset;
            Add("Pos.Focus.RadiusSm", PosResourceKind.Radius, theme.RadiusSm + focusGap);
            Add("Pos.Focus.RadiusMd", PosResourceKind.Radius, theme.RadiusMd + focusGap);
            Add("Pos.Focus.RadiusLg", PosResourceKind.Radius, theme.RadiusLg + focusGap);
            Add("Pos.Focus.RadiusTile", PosResourceKind.Radius, (o.TileRadius ?? theme.RadiusLg) + focusGap);
            // The pill radius is added unchanged, without the gap.
            Add("Pos.Focus.RadiusPill", PosResourceKind.Radius, theme.RadiusPill);

            // Chip and switch radii are half of their scaled heights, capped at RadiusPill.
            // Example: compact and Large gives a chip height of 36 × 1.2 = 43.2, rounded to 43, so
            // the radius is 21.5 unless RadiusPill is smaller.
            var chip = Pill(theme, Target("Chip", o, density));
            var @switch = Pill(theme, Target("SwitchTrackHeight", o, density));
            Add("Pos.Radius.Chip", PosResourceKind.Radius, chip);
            Add("Pos.Focus.RadiusChip", PosResourceKind.Radius, chip + focusGap);
            Add("Pos.Radius.Switch", PosResourceKind.Radius, @switch);
            Add("Pos.Focus.RadiusSwitch", PosResourceKind.Radius, @switch + focusGap);
            // Badge height is derived from the Label font size (14) times 1.35 plus 4. Example at
            // TypeScale 1 and density 1: 18.9 + 4 = 22.9, rounded to 23, so the radius is 11.5.
            Add("Pos.Radius.Badge", PosResourceKind.Radius, Pill(theme, Round(14 * theme.TypeScale * density * 1.35 + 4)));
            Add("Pos.BorderThickness", PosResourceKind.Thickness, new PosThickness(theme.BorderWidth));
            Add("Pos.Focus.Thickness", PosResourceKind.Thickness, new PosThickness(focusOffset));
            Add("Pos.Focus.GapThickness", PosResourceKind.Thickness, new PosThickness(FocusGap));
            // A negative margin of the full gap lets the focus visual extend outside the control
            // by the same distance used for the radii above.
            Add("Pos.Focus.Margin", PosResourceKind.Thickness, new PosThickness(-focusGap));
            // Only the bottom edge is set, so a divider draws as a single line.
            Add("Pos.Divider.Thickness", PosResourceKind.Thickness, new PosThickness(0, 0, 0, theme.BorderWidth));
            Add("Pos.Stripe.Width", PosResourceKind.Number, 4.0);
            // Left inset clears the border by 2; the top and bottom insets are 60% of the tile
            // radius but never below 6, for example 7.2 for a radius of 12.
            Add("Pos.Stripe.Margin", PosResourceKind.Thickness,
                new PosThickness(theme.BorderWidth + 2, Math.Max(6, (o.TileRadius ?? theme.RadiusLg) * 0.6), 0, Math.Max(6, (o.TileRadius ?? theme.RadiusLg) * 0.6)));
            var raisedKey = theme.KeyStyle == "raised";
            Add("Pos.Key.BorderThickness", PosResourceKind.Thickness, new PosThickness(theme.BorderWidth));
            // Only the "raised" key style gets a 3-unit bottom edge; every other style gets 0.
            Add("Pos.Key.EdgeThickness", PosResourceKind.Thickness, new PosThickness(0, 0, 0, raisedKey ? 3 : 0));

            // Each effect may be null when its source is missing or has zero alpha.
            var shadow1 = Shadow(theme.Shadow1);
            var shadow2 = Shadow(theme.Shadow2);
            var glow = Glow(theme.Glow);
            Add("Pos.Effect.Shadow1", PosResourceKind.Effect, shadow1);
            Add("Pos.Effect.Shadow2", PosResourceKind.Effect, shadow2);
            Add("Pos.Effect.Glow", PosResourceKind.Effect, glow);
            // Primary and RaisedHover fall back to shadow1 when there is no glow; FlatHover and
            // Selected stay null in that case.
            Add("Pos.Effect.Primary", PosResourceKind.Effect, glow ?? shadow1);
            Add("Pos.Effect.RaisedHover", PosResourceKind.Effect, glow ?? shadow1);
            Add("Pos.Effect.FlatHover", PosResourceKind.Effect, glow);
            Add("Pos.Effect.Selected", PosResourceKind.Effect, glow);
            // Only the "soft" key style casts a shadow at rest; KeyHover prefers the glow and
            // otherwise reuses that shadow.
            var keyEffect = theme.KeyStyle == "soft" ? shadow1 : null;
            Add("Pos.Effect.Key", PosResourceKind.Effect, keyEffect);
            Add("Pos.Effect.KeyHover", PosResourceKind.Effect, glow ?? keyEffect);

            var fontScale = theme.TypeScale * density;
            Add("Pos.Font.Ui", PosResourceKind.FontFamily, UiFont);
            Add("Pos.Font.Numeric", PosResourceKind.FontFamily, theme.FontNumeric == "mono" ? MonoFont : UiFont);
            Add("Pos.Weight.Regular", PosResourceKind.FontWeight, theme.WeightRegular);
            Add("Pos.Weight.Medium", PosResourceKind.FontWeight, theme.WeightMedium);
            Add("Pos.Weight.Bold", PosResourceKind.FontWeight, theme.WeightBold);
            // Each step is scaled by TypeScale and density, then snapped to halves. Example: Total
            // 30 at TypeScale 1 with Large becomes 36.
            foreach (var (name, size) in TypeSteps)
                Add("Pos.FontSize." + name, PosResourceKind.Number, Round(size * fontScale));
            Add("Pos.IconStroke", PosResourceKind.Number, theme.IconStroke);
            foreach (var (name, touch, compact) in Targets)
                Add("Pos.Size." + name, PosResourceKind.Number, Round((o.Touch ? touch : compact) * (name == "TileMinWidth" ? Math.Max(density, 1) : density)));
            // Spacing is not scaled by density; keys run from Pos.Space.1 to Pos.Space.6.
            for (var index = 0; index < Spacing.Count; index++)
                Add($"Pos.Space.{index + 1}", PosResourceKind.Number, Spacing[index]);
            // Button padding is the only padding that depends on Touch: 20 horizontally on touch,
            // 16 otherwise.
            Add("Pos.Padding.Button", PosResourceKind.Thickness, new PosThickness(o.Touch ? 20 : 16, 0));
            Add("Pos.Padding.Chip", PosResourceKind.Thickness, new PosThickness(16, 0));
            Add("Pos.Padding.Key", PosResourceKind.Thickness, new PosThickness(8, 0));
            Add("Pos.Padding.Tile", PosResourceKind.Thickness, new PosThickness(12));
            Add("Pos.Padding.ListItem", PosResourceKind.Thickness, new PosThickness(16, 0));
            Add("Pos.Padding.Field", PosResourceKind.Thickness, new PosThickness(12, 0));
            Add("Pos.Padding.Panel", PosResourceKind.Thickness, new PosThickness(12));
            Add("Pos.Padding.Window", PosResourceKind.Thickness, new PosThickness(24));
            Add("Pos.Padding.Banner", PosResourceKind.Thickness, new PosThickness(12, 8));
            Add("Pos.Padding.Badge", PosResourceKind.Thickness, new PosThickness(8, 2));
            // With ReduceMotion, each press value becomes (0, 1), so every control gets the same
            // press value instead of its own.
            Add("Pos.Press.Button", PosResourceKind.Press, o.ReduceMotion ? new PosPress(0, 1) : new PosPress(1, 1));
            Add("Pos.Press.Key", PosResourceKind.Press, o.ReduceMotion ? new PosPress(0, 1) : new PosPress(2, 1));
            Add("Pos.Press.Tile", PosResourceKind.Press, o.ReduceMotion ? new PosPress(0, 1) : new PosPress(0, 0.98));
            return entries;
        }

        /// <summary>
        /// Linear search of Targets by name; an unknown name throws ArgumentException carrying that
        /// name. Unlike the size loop in For, it scales every entry by density.
        /// </summary>
        private static double Target(string name, PosThemeOptions o, double density)
        {
            foreach (var target in Targets)
                if (target.Name == name)
                    return Round((o.Touch ? target.Touch : target.Compact) * density);
            throw new ArgumentException(name);
        }

        /// <summary>
        /// Capping at half the height gives fully rounded ends without exceeding the theme's pill
        /// radius.
        /// </summary>
        private static double Pill(GarvoraPosTheme theme, double height) =>
            Math.Min(theme.RadiusPill, height / 2);

        /// <summary>
        /// Snaps to the nearest 0.5, with midpoints rounded away from zero. Example: 43.25 doubles
        /// to 86.5, rounds to 87, and halves to 43.5.
        /// </summary>
        private static double Round(double value) =>
            Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2;

        /// <summary>
        /// Returns null for a missing shadow or an alpha of zero or less. Distance is the length of
        /// the X/Y offset. Direction is the offset angle flipped to count clockwise, so (0, 4)
        /// gives 270 and (4, 0) gives 0; a zero offset defaults to 270. The color is masked to its
        /// low 24 bits.
        /// </summary>
        public static PosEffect? Shadow(GarvoraPosShadow? shadow)
        {
            if (shadow is null || shadow.Alpha <= 0) return null;
            var distance = Math.Sqrt(shadow.X * shadow.X + shadow.Y * shadow.Y);
            var direction = distance == 0 ? 270 :
                (360 - Math.Atan2(shadow.Y, shadow.X) * 180 / Math.PI) % 360;
            return new PosEffect(shadow.Blur, distance, direction, shadow.Color & 0xFFFFFF, shadow.Alpha);
        }

        /// <summary>
        /// Built like Shadow with zero distance and direction 270, so only blur, color and alpha
        /// vary.
        /// </summary>
        public static PosEffect? Glow(GarvoraPosGlow? glow) =>
            glow is null || glow.Alpha <= 0
                ? null
                : new PosEffect(glow.Blur, 0, 270, glow.Color & 0xFFFFFF, glow.Alpha);

        /// <summary>
        /// Base font sizes at TypeScale 1, before density and rounding.
        /// </summary>
        public static readonly IReadOnlyList<(string Name, double Size)> TypeSteps =
            new[] { ("Caption", 13.0), ("Label", 14), ("Body", 16), ("Title", 20), ("Price", 16), ("LineTotal", 18), ("Total", 30), ("Key", 26), ("KeyQuick", 20), ("Hero", 48), ("HeroCompact", 40), ("Display", 72), ("DisplayCompact", 56) };
        public static readonly IReadOnlyList<double> Spacing = new[] { 4.0, 8, 12, 16, 24, 32 };
        /// <summary>
        /// Each entry holds a touch size and a compact size; TileMinWidth is 144 in both columns,
        /// so it does not change between touch and compact.
        /// </summary>
        public static readonly IReadOnlyList<(string Name, double Touch, double Compact)> Targets = new[] {
            ("Target", 56.0, 40.0), ("Critical", 72, 48), ("Key", 72, 48), ("KeyCompact", 56, 48),
            ("Chip", 48, 36), ("Step", 48, 36), ("Tile", 112, 96), ("TileMinWidth", 144, 144),
            ("Icon", 24, 20), ("SwitchTrackWidth", 52, 40), ("SwitchTrackHeight", 32, 22),
            ("SwitchThumb", 24, 16) };

        /// <summary>
        /// Style key names, separate from the resource keys produced by For.
        /// </summary>
        public static class Styles
        {
            public const string Primary = "Pos.Button.Primary";
            public const string Secondary = "Pos.Button.Secondary";
            public const string Tonal = "Pos.Button.Tonal";
            public const string Danger = "Pos.Button.Danger";
            public const string DangerSolid = "Pos.Button.DangerSolid";
            public const string Quiet = "Pos.Button.Quiet";
            public const string Key = "Pos.Button.Key";
            public const string Tile = "Pos.Button.Tile";
            public const string Chip = "Pos.Chip";
            public const string ListItem = "Pos.ListItem";
            public const string ListBoxItem = "Pos.ListBoxItem";
            public const string TextBox = "Pos.TextBox";
            public const string Switch = "Pos.Switch";
            public const string Window = "Pos.Window";
            public const string Panel = "Pos.Panel";
            public const string Surface = "Pos.Surface";
            public const string Sheet = "Pos.Sheet";
            public const string Dialog = "Pos.Dialog";
            public const string ShadowSurface = "Pos.Shadow.Surface";
            public const string ShadowSheet = "Pos.Shadow.Sheet";
            public const string Strip = "Pos.Strip";
            public const string Overlay = "Pos.Overlay";
            public const string Divider = "Pos.Divider.Line";
            public const string Badge = "Pos.Badge";
            public const string BannerSuccess = "Pos.Banner.Success";
            public const string BannerWarning = "Pos.Banner.Warning";
            public const string BannerDanger = "Pos.Banner.Danger";
            public const string BannerInfo = "Pos.Banner.Info";
            public const string FocusVisual = "Pos.FocusVisual";
            /// <summary>
            /// Text style keys; there are ten of them, fewer than the TypeSteps entries.
            /// </summary>
            public static readonly IReadOnlyList<string> Text = new[] {
                "Pos.Text.Caption", "Pos.Text.Label", "Pos.Text.Body", "Pos.Text.Title",
                "Pos.Text.Price", "Pos.Text.LineTotal", "Pos.Text.Total", "Pos.Text.Key",
                "Pos.Text.Hero", "Pos.Text.Display" };
            /// <summary>
            /// The 29 single style constants followed by the ten Text keys, 39 names in all.
            /// </summary>
            public static readonly IReadOnlyList<string> All = new List<string>
                { Primary, Secondary, Tonal, Danger, DangerSolid, Quiet, Key, Tile, Chip,
                    ListItem, ListBoxItem, TextBox, Switch, Window, Panel, Surface, Sheet,
                    Dialog, ShadowSurface, ShadowSheet, Strip, Overlay, Divider, Badge,
                    BannerSuccess, BannerWarning, BannerDanger, BannerInfo, FocusVisual }
                .Concat(Text).ToList();
        }
    }

    /// <summary>
    /// Shadow input; X and Y form the offset vector that Shadow turns into a distance and
    /// direction.
    /// </summary>
    public sealed record GarvoraPosShadow(double X, double Y, double Blur, double Spread, uint Color, double Alpha);
    /// <summary>
    /// Glow input; Glow reads only Color, Blur and Alpha.
    /// </summary>
    public sealed record GarvoraPosGlow(uint Color, double Blur, double Alpha, double Width);
}
