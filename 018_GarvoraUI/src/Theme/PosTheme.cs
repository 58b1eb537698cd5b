/*
 * Applies a GarvoraPosTheme to an Application's resources. Apply merges the shared style
 * dictionary, removes every resource key the previous call wrote, and writes the new theme's
 * resources, turning each descriptor from PosThemeResources.For into a WPF value: a brush, number,
 * corner radius, thickness, font, shadow effect or transform. The keys written are kept in Owned
 * so the next Apply can take them out, and writes go through a ResourceBatch while one is open.
 * Only after the resources are replaced does it update Current and Options, optionally align
 * GarvoraTheme's tone, and raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;

namespace Garvora.UI.Theme;

public static class PosTheme
{
    public const string StylesUri = "pack://application:,,,/Garvora.UI;component/Theme/GarvoraPosStyles.xaml";

    private static readonly HashSet<object> Owned = [];
    private static ResourceDictionary? _styles;
    private static bool? _effects;
    private static ResourceBatch? _batch;

    public static GarvoraPosTheme Current { get; private set; } = GarvoraPosThemes.Light;
    public static PosThemeOptions Options { get; private set; } = PosThemeOptions.Default;
    public static PosThemeSelection? Selection { get; private set; }

    public static event EventHandler? Changed;

    public static bool EffectsEnabled
    {
        // Resolved on first read and then cached; the setter overrides that value, but it affects
        // only effect resources built by later Apply calls.
        get => _effects ?? (_effects = ResolveEffects()).Value;
        set => _effects = value;
    }

    /// <summary>0 - программный рендер, 1 - частичная аппаратная поддержка, 2 - полная.</summary>
    public static int RenderTier => RenderCapability.Tier >> 16;

    /// <summary>
    /// An unset variable gives null and falls to the default arm. " On " trims to "on" and gives
    /// true; when the variable is unset, RenderTier (the high 16 bits of RenderCapability.Tier) of
    /// 2 gives true and 1 gives false.
    /// </summary>
    private static bool ResolveEffects() => Environment
        .GetEnvironmentVariable("GARVORA_POS_EFFECTS")?.Trim().ToLowerInvariant() switch
    {
        "on" or "1" or "true" => true,
        "off" or "0" or "false" => false,
        _ => RenderTier >= 2,
    };

    public static PosThemeSelection Apply(string themeId, string? themeBase = null,
        string? accent = null, PosThemeOptions? options = null, Application? app = null)
    {
        // Selection has to be assigned after the inner Apply, because that call clears it.
        var selection = PosThemeSelection.Resolve(themeId, themeBase, accent);
        Apply(selection.Theme, options, app);
        Selection = selection;
        return selection;
    }

    public static void Apply(GarvoraPosTheme theme, PosThemeOptions? options = null,
        Application? app = null)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var application = app ?? Application.Current
            ?? throw new InvalidOperationException("Нет Application: PosTheme.Apply зовут после старта приложения");
        // Null options keep the options from the previous Apply.
        var effective = options ?? Options;
        EnsureStyles(application);

        using (var batch = new ResourceBatch(application.Resources))
        {
            // While _batch is set, Set writes into the batch instead of straight into the
            // dictionary; the finally clears _batch even when building the resources throws.
            _batch = batch;
            try
            {
                // The previous theme's keys are removed before new ones are written, so a key the
                // new theme no longer produces does not linger; Put then rebuilds Owned through
                // Set.
                foreach (var key in Owned) batch.Remove(key);
                Owned.Clear();
                foreach (var resource in PosThemeResources.For(theme, effective)) Put(application, resource);
            }
            finally { _batch = null; }
        }

        // These update only after all resources were written; Changed is raised with a null
        // sender.
        Current = theme;
        Options = effective;
        Selection = null;
        if (effective.SyncKitTone) SyncKitTone(theme);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Reapplies the current theme with new options and, like Apply, clears Selection.
    /// </summary>
    public static void ApplyOptions(PosThemeOptions options, Application? app = null)
        => Apply(Current, options, app);

    public static Style StyleOf(string key, Application? app = null)
    {
        var application = app ?? Application.Current ?? throw new InvalidOperationException("Нет Application");
        EnsureStyles(application);
        // Throws KeyNotFoundException when the key is missing or its resource is not a Style.
        return application.TryFindResource(key) as Style
            ?? throw new KeyNotFoundException("Нет стиля кассы «" + key + "»");
    }

    private static void EnsureStyles(Application app)
    {
        // The dictionary is loaded again when it has never been merged or is no longer among this
        // application's merged dictionaries.
        if (_styles is not null && app.Resources.MergedDictionaries.Contains(_styles)) return;
        _styles = new ResourceDictionary { Source = new Uri(StylesUri) };
        app.Resources.MergedDictionaries.Add(_styles);
    }

    private static void SyncKitTone(GarvoraPosTheme theme)
    {
        // Acts only when GarvoraTheme is installed and its palette is not Kitchen, and reapplies
        // only when the Theme preference differs, replacing Theme and setting Language to
        // GarvoraLanguage.Override.
        if (!GarvoraTheme.IsInstalled || GarvoraTheme.Palette == GarvoraPalette.Kitchen) return;
        var wanted = theme.IsDark ? ThemeChoice.Dark : ThemeChoice.Light;
        if (GarvoraTheme.Preferences.Theme != wanted)
            GarvoraTheme.Apply(GarvoraTheme.Preferences with { Theme = wanted, Language = GarvoraLanguage.Override });
    }

    private static void Put(Application app, PosResource r)
    {
        switch (r.Kind)
        {
            case PosResourceKind.Color:
                // A colour writes two keys: for key "Accent", "Accent.Color" gets the Color and
                // "Accent" gets a brush of it.
                var color = ToColor((uint)r.Value);
                Set(app, r.Key + ".Color", color);
                Set(app, r.Key, new SolidColorBrush(color));
                return;
            case PosResourceKind.Number: Set(app, r.Key, (double)r.Value); return;
            case PosResourceKind.Radius: Set(app, r.Key, new CornerRadius((double)r.Value)); return;
            case PosResourceKind.Thickness:
                var t = (PosThickness)r.Value;
                Set(app, r.Key, new Thickness(t.Left, t.Top, t.Right, t.Bottom));
                return;
            case PosResourceKind.FontWeight:
                Set(app, r.Key, FontWeight.FromOpenTypeWeight((int)r.Value));
                return;
            case PosResourceKind.FontFamily: Set(app, r.Key, new FontFamily((string)r.Value)); return;
            case PosResourceKind.Effect:
                // Yields null when effects are disabled or the value is not a PosEffect. The OR
                // with 0xFF000000 forces the shadow colour opaque, so 0x336699 becomes 0xFF336699
                // and transparency comes only from Opacity.
                Set(app, r.Key, r.Value is PosEffect e && EffectsEnabled ? new DropShadowEffect
                {
                    BlurRadius = e.BlurRadius,
                    ShadowDepth = e.ShadowDepth,
                    Direction = e.Direction,
                    Color = ToColor(0xFF000000 | e.Color),
                    Opacity = e.Opacity,
                } : null);
                return;
            case PosResourceKind.Press:
                var p = (PosPress)r.Value;
                // A scale of exactly 1 becomes a vertical shift by ShiftY; any other scale is
                // applied uniformly, and ShiftY is then ignored.
                Transform transform = p.Scale == 1
                    ? new TranslateTransform(0, p.ShiftY)
                    : new ScaleTransform(p.Scale, p.Scale);
                Set(app, r.Key, transform);
                return;
        }
    }

    private static void Set(Application app, object key, object? value)
    {
        // Freezing makes brushes, transforms and effects read-only and usable across threads; a
        // null value is still written and recorded in Owned.
        if (value is Freezable frozen && frozen.CanFreeze) frozen.Freeze();
        if (_batch is { } batch) batch.Set(key, value);
        else app.Resources[key] = value;
        Owned.Add(key);
    }

    /// <summary>
    /// The uint is read as 0xAARRGGBB, so 0x80FF0000 gives alpha 0x80, red 0xFF, and green and blue
    /// 0.
    /// </summary>
    private static Color ToColor(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
