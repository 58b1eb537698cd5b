/*
 * Installs a WPF theme into one Application and reapplies it from UiPreferences. Install merges a
 * XAML token dictionary and subscribes to system preference changes; Apply, which throws until
 * Install has run, then writes app-level resources: color aliases, accent shades and
 * density-driven sizes and control styles. Every resource goes through Set, which records its key
 * in Owned, so the next Apply removes exactly those keys before writing again. Changed is raised
 * once each Apply has finished.
 */
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Shots;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Garvora.UI.Theme;

public static class GarvoraTheme
{
    /// <summary>
    /// Install loads this dictionary and takes its first merged dictionary as the token source, so
    /// the XAML must contain at least one merged dictionary.
    /// </summary>
    public const string StylesUri = "pack://application:,,,/Garvora.UI;component/Theme/GarvoraTheme.xaml";
    /// <summary>
    /// Holds UiPreferences.Default until the first Apply replaces it.
    /// </summary>
    public static UiPreferences Preferences { get; private set; } = UiPreferences.Default;
    public static GarvoraPalette Palette { get; private set; }

    public static bool IsDark { get; private set; }

    /// <summary>
    /// Recomputed on every read from the current Preferences.Density, so it follows each Apply.
    /// </summary>
    public static DensityMetrics Metrics => DensityMetrics.For(Preferences.Density);

    /// <summary>
    /// Raised with a null sender after resources and the language override have been set.
    /// </summary>
    public static event EventHandler? Changed;

    public static void Install(Application app, UiPreferences preferences, GarvoraPalette palette = GarvoraPalette.Brand)
    {
        ArgumentNullException.ThrowIfNull(app);
        // _app is never cleared, so a second Install on any Application throws.
        if (_app is not null) throw new InvalidOperationException("GarvoraTheme уже установлена");

        _app = app;
        Palette = palette;
        var tokensDictionary = new ResourceDictionary { Source = new Uri(StylesUri) };
        _tokens = tokensDictionary.MergedDictionaries[0];
        // Entries written later by Set go straight into app.Resources, which WPF searches before
        // merged dictionaries, so they take precedence over same-named keys in this dictionary.
        app.Resources.MergedDictionaries.Add(tokensDictionary);
        SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
        // SystemEvents is static, so the handler is detached when the application exits.
        app.Exit += static (_, _) => SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
        Apply(preferences);
        StoreShots.Attach(app);
    }

    public static void Apply(UiPreferences preferences)
    {
        var app = _app ?? throw new InvalidOperationException("Сначала GarvoraTheme.Install");

        Preferences = preferences;
        IsDark = ThemeResolver.IsDark(preferences.Theme, SystemTheme.IsDark(), Palette);
        // The Kitchen palette always forces Dark; otherwise Light and Dark map directly and any
        // other choice follows the system.
        ThemeMode mode() => Palette == GarvoraPalette.Kitchen ? ThemeMode.Dark : preferences.Theme switch
        {
            ThemeChoice.Light => ThemeMode.Light,
            ThemeChoice.Dark => ThemeMode.Dark,
            _ => ThemeMode.System,
        };
        var themeMode = mode();
        if (app.ThemeMode != themeMode) app.ThemeMode = themeMode;

        // Clearing the previous keys lets values this pass does not write fall back to the merged
        // or system resources; for example, when high contrast turns on, ApplyAccent is skipped
        // and the old accent overrides disappear.
        foreach (var key in Owned) app.Resources.Remove(key);
        Owned.Clear();

        ApplyAliases(app);
        // Stored so the preference-change handler can still reapply after high contrast is
        // switched off.
        _highContrast = SystemParameters.HighContrast;
        if (!_highContrast) ApplyAccent(app);

        ApplyDensity(app, DensityMetrics.For(preferences.Density));
        GarvoraLanguage.SetOverride(preferences.Language);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static void Set(Application app, object key, object value)
    {
        // Freezing makes brushes and styles read-only so WPF can share them; values that cannot
        // freeze, such as Color structs, are stored as they are.
        if (value is Freezable { CanFreeze: true } freezable) freezable.Freeze();
        app.Resources[key] = value;
        Owned.Add(key);
    }

    /// <summary>
    /// Takes 0xRRGGBB with no alpha: 0x123456 gives R 0x12, G 0x34 and B 0x56, because each byte
    /// cast keeps only the low 8 bits; alpha defaults to fully opaque.
    /// </summary>
    private static Color ToColor(uint rgb, byte a = 255) =>
        Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static void ApplyAliases(Application app)
    {
        // For a pair ("X", "Y"), it reads "Y.Color" from the tokens and writes "X.Color" and
        // "X.Brush"; roles with no Color entry are skipped.
        foreach (var (name, role) in ThemeResolver.Aliases(IsDark, Palette))
        {
            if (_tokens![role + ".Color"] is not Color color) continue;
            Set(app, name + ".Color", color);
            Set(app, name + ".Brush", new SolidColorBrush(color));
        }
    }

    private static void ApplyAccent(Application app)
    {
        var ramp = AccentRamp.For(Palette);
        var accentKeys = new (ResourceKey color, ResourceKey brush, AccentShade shade)[]
        {
            (SystemColors.AccentColorKey, SystemColors.AccentColorBrushKey, AccentShade.Accent),
            (SystemColors.AccentColorLight1Key, SystemColors.AccentColorLight1BrushKey, AccentShade.Light1),
            (SystemColors.AccentColorLight2Key, SystemColors.AccentColorLight2BrushKey, AccentShade.Light2),
            (SystemColors.AccentColorLight3Key, SystemColors.AccentColorLight3BrushKey, AccentShade.Light3),
            (SystemColors.AccentColorDark1Key, SystemColors.AccentColorDark1BrushKey, AccentShade.Dark1),
            (SystemColors.AccentColorDark2Key, SystemColors.AccentColorDark2BrushKey, AccentShade.Dark2),
            (SystemColors.AccentColorDark3Key, SystemColors.AccentColorDark3BrushKey, AccentShade.Dark3),
        };
        // Must run before the loop below overwrites these keys: because Apply has already removed
        // its earlier overrides, these lookups return the underlying accent colors, which the
        // gradient matching then compares against.
        var ordinary = accentKeys.Select(s => (color: (Color)app.TryFindResource(s.color), s.shade)).ToArray();
        // Gradient brushes are captured as templates before any accent key changes; keys that are
        // missing or not a GradientBrush are dropped.
        var gradientKeys = FluentAccentMap.GradientKeys.Select(k => (k, brush: app.TryFindResource(k) as GradientBrush))
          .Where(g => g.brush is not null)
          .ToArray();

        foreach (var (colorKey, brushKey, shade) in accentKeys)
        {
            var color = ToColor(FluentAccentMap.Shade(ramp, shade));
            Set(app, colorKey, color);
            Set(app, brushKey, new SolidColorBrush(color));
        }

        // Extra brushes whose colors and opacities come from the ramp and the current dark state.
        foreach (var (key, rgb, opacity) in FluentAccentMap.For(ramp, IsDark))
            Set(app, key, new SolidColorBrush(ToColor(rgb)) { Opacity = opacity });

        foreach (var (key, template) in gradientKeys)
        {
            // The clone is edited, not the looked-up template, which may be frozen or shared.
            var brush = template!.Clone();
            foreach (var stop in brush.GradientStops)
            {
                // Matching uses RGB only. A stop that equals an original accent shade gets the
                // ramp's color for that shade but keeps its own alpha. Stops with no match stay
                // unchanged, and if two shades share an RGB value the first one in accentKeys
                // order wins.
                var index = Array.FindIndex(ordinary, c => c.color.R == stop.Color.R && c.color.G == stop.Color.G && c.color.B == stop.Color.B);
                if (index >= 0) stop.Color = ToColor(FluentAccentMap.Shade(ramp, ordinary[index].shade), stop.Color.A);
            }
            Set(app, key, brush);
        }
    }

    private static void ApplyDensity(Application app, DensityMetrics m)
    {
        Set(app, Keys.ControlMinHeight, m.ControlMinHeight);
        Set(app, Keys.FontSize, m.FontSize);
        Set(app, Keys.TitleFontSize, m.TitleFontSize);
        Set(app, Keys.CaptionFontSize, m.CaptionFontSize);
        Set(app, Keys.IconSize, m.IconSize);
        // Horizontal padding goes on the left and right, vertical padding on the top and bottom.
        Set(app, Keys.Padding, new Thickness(m.HorizontalPadding, m.VerticalPadding, m.HorizontalPadding, m.VerticalPadding));
        Set(app, Keys.ListItemMinHeight, m.ListItemMinHeight);
        Set(app, Keys.NavItemMinHeight, m.NavItemMinHeight);
        Set(app, Keys.Spacing, m.Spacing);
        Set(app, "ControlContentThemeFontSize", m.FontSize);
        Set(app, "ContentControlFontSize", m.FontSize);

        // Each implicit style is based on the style found after Owned was cleared, so it builds on
        // the underlying theme style and not on the previous pass's sized style.
        foreach (var type in new[] { typeof(Button), typeof(ToggleButton), typeof(RepeatButton), typeof(TextBox), typeof(PasswordBox), typeof(ComboBox), typeof(CheckBox), typeof(RadioButton), typeof(DatePicker) })
            Set(app, type, Sized(type, app.TryFindResource(type) as Style, Keys.ControlMinHeight));
        foreach (var type in new[] { typeof(ListBoxItem), typeof(ListViewItem), typeof(ComboBoxItem), typeof(MenuItem) })
            Set(app, type, Sized(type, app.TryFindResource(type) as Style, Keys.ListItemMinHeight));

        var baseAccent = app.TryFindResource("AccentButtonStyle") as Style;
        Set(app, Keys.PrimaryButton, Sized(typeof(Button), baseAccent, Keys.ControlMinHeight));
        var danger = Sized(typeof(Button), baseAccent, Keys.ControlMinHeight);
        var dangerRed = ToColor(GarvoraTokens.Brand.Danger);
        // These overrides live in the style's own Resources, so the accent button template
        // resolves these keys to the red brushes only on buttons that use this style.
        danger.Resources["AccentButtonBackground"] = new SolidColorBrush(dangerRed);
        danger.Resources["AccentButtonBackgroundPointerOver"] = new SolidColorBrush(dangerRed) { Opacity = 0.9 };
        danger.Resources["AccentButtonBackgroundPressed"] = new SolidColorBrush(dangerRed) { Opacity = 0.8 };
        danger.Resources["AccentButtonForeground"] = Brushes.White;
        danger.Resources["AccentButtonForegroundPointerOver"] = Brushes.White;
        danger.Resources["AccentButtonForegroundPressed"] = Brushes.White;
        Set(app, Keys.DangerButton, danger);
        // The implicit Button style found here is the sized one written above, so the icon style
        // stacks on it; MinWidth is tied to ControlMinHeight, so the button is at least as wide as
        // it is tall.
        var icon = Sized(typeof(Button), app.TryFindResource(typeof(Button)) as Style, Keys.ControlMinHeight);
        icon.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, new DynamicResourceExtension(Keys.ControlMinHeight)));
        icon.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        icon.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        icon.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        Set(app, Keys.IconButton, icon);
    }

    private static Style Sized(Type target, Style? basedOn, string minHeightKey)
    {
        var style = new Style(target, basedOn);
        // DynamicResourceExtension values make MinHeight and FontSize follow later rewrites of the
        // density keys without rebuilding the style.
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, new DynamicResourceExtension(minHeightKey)));
        style.Setters.Add(new Setter(Control.FontSizeProperty, new DynamicResourceExtension(Keys.FontSize)));
        // Only button types get the density padding; other controls keep the padding from their
        // base style.
        if (target == typeof(Button) || target == typeof(ToggleButton) || target == typeof(RepeatButton))
            style.Setters.Add(new Setter(Control.PaddingProperty, new DynamicResourceExtension(Keys.Padding)));
        return style;
    }

    private static void OnSystemPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (_app is null ||
            e.Category is not (UserPreferenceCategory.Color or UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle)) return;
        // The handler is moved onto the application's dispatcher because Apply modifies
        // Application resources.
        _ = _app.Dispatcher.BeginInvoke(() =>
        {
            // Reapplies only when the resolved dark mode actually changed, or while high contrast
            // is on or was on at the last Apply.
            if (ThemeResolver.IsDark(Preferences.Theme, SystemTheme.IsDark(), Palette) != IsDark || SystemParameters.HighContrast || _highContrast)
                Apply(Preferences);
        });
    }

    public static class Keys
    {
        public const string ControlMinHeight = "Garvora.Density.ControlMinHeight";
        public const string FontSize = "Garvora.Density.FontSize";
        public const string TitleFontSize = "Garvora.Density.TitleFontSize";
        public const string CaptionFontSize = "Garvora.Density.CaptionFontSize";
        public const string IconSize = "Garvora.Density.IconSize";
        public const string Padding = "Garvora.Density.Padding";
        public const string ListItemMinHeight = "Garvora.Density.ListItemMinHeight";
        public const string NavItemMinHeight = "Garvora.Density.NavItemMinHeight";
        public const string Spacing = "Garvora.Density.Spacing";
        public const string PrimaryButton = "Garvora.Style.PrimaryButton";
        public const string DangerButton = "Garvora.Style.DangerButton";
        public const string IconButton = "Garvora.Style.IconButton";
        public const string Switch = "Garvora.Switch";
        public const string Radio = "Garvora.Radio";
    }

    /// <summary>
    /// Set once by Install and never reset.
    /// </summary>
    private static Application? _app;
    /// <summary>
    /// Keys written by Set since the last Apply began; Apply removes them all before writing again.
    /// </summary>
    private static readonly HashSet<object> Owned = [];
    private static ResourceDictionary? _tokens;
    /// <summary>High-contrast state seen by the last Apply.</summary>
    private static bool _highContrast;
}
