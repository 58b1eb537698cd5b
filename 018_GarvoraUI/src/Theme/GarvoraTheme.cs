using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Shots;
using Microsoft.Win32;

namespace Garvora.UI.Theme;

/// <summary>
/// Единый вход в дизайн-токены Garvora. Установка затеняет дефолты Fluent своими
/// брендовыми значениями и размерами с учётом пользовательских предпочтений,
/// после чего весь UI читается из одного места — здесь не должно быть ни
/// захардкоженных цветов, ни кегля в коде форм.
/// </summary>
public static class GarvoraTheme
{
    /// <summary>Адрес палитры; одинаков во всех сборках, чтобы не дублировать токены.</summary>
    public const string StylesUri =
        "pack://application:,,,/Garvora.UI;component/Theme/GarvoraTheme.xaml";

    private static Application? _app;
    private static ResourceDictionary? _tokens;
    /// <summary>High-contrast state seen by the last Apply.</summary>
    private static bool _highContrast;
    /// <summary>
    /// Holds every resource key written by Set. Apply removes them all before writing again. A key
    /// that a later pass skips, such as the accent keys under high contrast, then falls back to
    /// whatever lies beneath instead of keeping an old value.
    /// </summary>
    private static readonly HashSet<object> Owned = [];

    public static UiPreferences Preferences { get; private set; } = UiPreferences.Default;
    public static GarvoraPalette Palette { get; private set; }
    public static bool IsDark { get; private set; }
    /// <summary>
    /// Computed on every read from the current Preferences, so it always follows the last Apply.
    /// </summary>
    public static DensityMetrics Metrics =>
        DensityMetrics.For(Preferences.Density);
    public static bool IsInstalled => _app is not null;
    /// <summary>
    /// Raised at the end of every Apply, after resources and language are set, with a null sender.
    /// </summary>
    public static event EventHandler? Changed;

    public static void Install(Application app, UiPreferences preferences,
        GarvoraPalette palette = GarvoraPalette.Brand)
    {
        ArgumentNullException.ThrowIfNull(app);
        // A second Install throws; later changes go through Apply.
        if (_app is not null)
            throw new InvalidOperationException("GarvoraTheme уже установлена");

        _app = app;
        Palette = palette;

        var tokens = new ResourceDictionary { Source = new Uri(StylesUri) };
        // ApplyAliases reads raw colour tokens from this dictionary only. GarvoraTheme.xaml must
        // therefore have at least one merged dictionary, with the tokens in the first.
        _tokens = tokens.MergedDictionaries[0];
        app.Resources.MergedDictionaries.Add(tokens);

        TouchScrolling.Install();

        // Subscribe only after Install is fully valid (the argument-error
        // paths throw earlier and must not leak a handler nobody releases),
        // and release the process-static subscription on app exit.
        SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
        app.Exit += (_, _) => SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;

        // Runs after _app is assigned, since Apply throws while it is null.
        Apply(preferences);

        StoreShots.Attach(app);
    }

    public static void Apply(UiPreferences preferences)
    {
        // Can be called any number of times after Install; each call rebuilds every owned
        // resource.
        Application app = _app ?? throw new InvalidOperationException("Сначала GarvoraTheme.Install");
        Preferences = preferences;
        IsDark = ThemeResolver.IsDark(
            preferences.Theme,
            SystemTheme.IsDark(),
            Palette);

        // One ThemeMode write keeps Fluent's own control swaps in step with
        // our resolution, while the token overrides below win by being
        // last. The kitchen palette is always dark.
        ThemeMode mode = Palette == GarvoraPalette.Kitchen
            ? ThemeMode.Dark
            : preferences.Theme switch
            {
                ThemeChoice.Light => ThemeMode.Light,
                ThemeChoice.Dark => ThemeMode.Dark,
                _ => ThemeMode.System,
            };
        // Compared first, so a repeat Apply with an unchanged mode does not write ThemeMode again.
        if (app.ThemeMode != mode)
            app.ThemeMode = mode;

        using var batch = new ResourceBatch(app.Resources);
        // While this is set, Set routes its writes into the batch. The finally clears it even when
        // a step throws.
        _batch = batch;
        try
        {
            foreach (object key in Owned)
                batch.Remove(key);
            // Set adds back each key it writes during this pass.
            Owned.Clear();

            ApplyAliases(app);
            // Under high contrast the accent keys stay unset, leaving the system accent in place.
            _highContrast = SystemParameters.HighContrast;
            if (!_highContrast)
                ApplyAccent(app);
            ApplyDensity(app, DensityMetrics.For(preferences.Density));
        }
        finally
        {
            _batch = null;
        }

        GarvoraLanguage.SetOverride(preferences.Language);

        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static void Set(Application app, object key, object value)
    {
        // Frozen brushes are read-only and can be shared across threads. A later Apply changes a
        // value by storing a new object under the key, never by editing the old one.
        if (value is Freezable f && f.CanFreeze)
            f.Freeze();
        if (_batch is { } batch)
            batch.Set(key, value);
        else
            app.Resources[key] = value;
        Owned.Add(key);
    }

    /// <summary>
    /// Batch being committed right now. Null outside <see cref="Apply"/>.
    /// </summary>
    private static ResourceBatch? _batch;

    /// <summary>
    /// Takes 0xRRGGBB and ignores the top byte; alpha is passed separately. Example: 0x059669 gives
    /// R 0x05, G 0x96, B 0x69, A 255.
    /// </summary>
    private static Color ToColor(uint rgb, byte a = 255) =>
        Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Переопределяет локальные имена токенов на значения выбранной темы.
    /// Ищет цвет без кисти, чтобы кисти и цвет никогда не разошлись между собой.
    /// </summary>
    private static void ApplyAliases(Application app)
    {
        foreach (var (key, source) in ThemeResolver.Aliases(IsDark, Palette))
        {
            // A source with no Color entry is skipped, and since its old value was removed,
            // neither alias key carries a value of ours.
            if (_tokens![source + ".Color"] is not Color c)
                continue;
            Set(app, key + ".Color", c);
            Set(app, key + ".Brush", new SolidColorBrush(c));
        }
    }

    /// <summary>
    /// Подменяет Fluent'овы ресурсы акцентного цвета (SystemColors.AccentColor*
    /// и их кисти) шадами палитры Garvora.
    ///
    /// Градиентные кисти Fluent клонируются; стопы, чей RGB совпадает с одним
    /// из исходных акцентных цветов, перекрашиваются в соответствующую шаду
    /// с сохранением альфы.
    /// </summary>
    private static void ApplyAccent(Application app)
    {
        var ramp = AccentRamp.For(Palette);

        // (источник, кисть-источник, токен-шада) — порядок Accent..Dark3.
        (ResourceKey Src, ResourceKey BrushSrc, AccentShade Shade)[] steps =
        [
            (SystemColors.AccentColorKey, SystemColors.AccentColorBrushKey, AccentShade.Accent),
            (SystemColors.AccentColorLight1Key, SystemColors.AccentColorLight1BrushKey, AccentShade.Light1),
            (SystemColors.AccentColorLight2Key, SystemColors.AccentColorLight2BrushKey, AccentShade.Light2),
            (SystemColors.AccentColorLight3Key, SystemColors.AccentColorLight3BrushKey, AccentShade.Light3),
            (SystemColors.AccentColorDark1Key, SystemColors.AccentColorDark1BrushKey, AccentShade.Dark1),
            (SystemColors.AccentColorDark2Key, SystemColors.AccentColorDark2BrushKey, AccentShade.Dark2),
            (SystemColors.AccentColorDark3Key, SystemColors.AccentColorDark3BrushKey, AccentShade.Dark3),
        ];
        // Снимок Fluent-источников до подмены — по нему узнаются стопы градиентов.
        var sources = (from s in steps
                       select ((Color)app.TryFindResource(s.Src), s.Shade)).ToArray();

        // Градиентные кисти Fluent по ключам карты; отсутствующие пропускаются.
        var gradients = (from k in FluentAccentMap.GradientKeys
                         select (Key: k, Brush: app.TryFindResource(k) as GradientBrush))
                        .Where(g => g.Brush is not null).ToArray();

        // The source colours and gradients were read above, before this loop overwrites the same
        // keys. Reading them afterwards would match stops against our own shades. Each of the
        // seven accent keys must resolve to a Color, or the unboxing cast in the snapshot throws.
        foreach (var (src, srcBrush, shade) in steps)
        {
            Color c = ToColor(FluentAccentMap.Shade(ramp, shade));
            Set(app, src, c);
            Set(app, srcBrush, new SolidColorBrush(c));
        }

        // Remaining Fluent accent brushes follow the map, each with its own opacity.
        foreach (var (key, color, alpha) in FluentAccentMap.For(ramp, IsDark))
            Set(app, key, new SolidColorBrush(ToColor(color)) { Opacity = alpha });

        foreach (var (key, cloned) in gradients)
        {
            // Clone returns an unfrozen copy whose stops can be recoloured, and the brush found
            // under the key is left as it was.
            var g = cloned!.Clone();
            foreach (var stop in g.GradientStops)
            {
                // Точное совпадение RGB с Fluent-источником → перекрасить в
                // соответствующую шаду Garvora с сохранением альфы; иначе
                // стоп остаётся нетронутым.
                int idx = Array.FindIndex(sources, s => s.Item1.R == stop.Color.R
                                                        && s.Item1.G == stop.Color.G
                                                        && s.Item1.B == stop.Color.B);
                // When two source colours share an RGB, FindIndex takes the first in steps order,
                // so Accent wins over its shades.
                if (idx >= 0)
                    stop.Color = ToColor(FluentAccentMap.Shade(ramp, sources[idx].Shade), stop.Color.A);
            }
            // Set freezes the recoloured clone.
            Set(app, key, g);
        }
    }

    /// <summary>
    /// Высота оркестрируется — всем контролам один минимум,
    /// заголовки крупнее, отступы от выбранной плотности.
    /// </summary>
    private static void ApplyDensity(Application app, DensityMetrics m)
    {
        // Styles built below refer to these keys through DynamicResource, so they must be written
        // under exactly these names.
        Set(app, Keys.ControlMinHeight, m.ControlMinHeight);
        Set(app, Keys.FontSize, m.FontSize);
        Set(app, Keys.TitleFontSize, m.TitleFontSize);
        Set(app, Keys.CaptionFontSize, m.CaptionFontSize);
        Set(app, Keys.IconSize, m.IconSize);
        Set(app, Keys.Padding, new Thickness(m.HorizontalPadding, m.VerticalPadding,
            m.HorizontalPadding, m.VerticalPadding));
        Set(app, Keys.ListItemMinHeight, m.ListItemMinHeight);
        Set(app, Keys.NavItemMinHeight, m.NavItemMinHeight);
        Set(app, Keys.Spacing, m.Spacing);
        Set(app, Keys.TouchTarget, DensityMetrics.TouchTargetMin);

        // Fluent-ресурсы кегля контента тоже следуют плотности, чтобы контролы
        // без явного FontSize читали её.
        Set(app, "ControlContentThemeFontSize", m.FontSize);
        Set(app, "ContentControlFontSize", m.FontSize);

        // Неявные стили встроенных контролов — поверх их текущих, с минимальной
        // высотой и кеглем плотности.
        foreach (var type in new[] { typeof(Button), typeof(ToggleButton),
                     typeof(RepeatButton), typeof(TextBox), typeof(PasswordBox),
                     typeof(ComboBox), typeof(CheckBox), typeof(RadioButton), typeof(DatePicker) })
            Set(app, type, Sized(type, app.TryFindResource(type) as Style,
                Keys.ControlMinHeight));
        // Item containers take the list-item minimum instead of the control minimum.
        foreach (var type in new[] { typeof(ListBoxItem), typeof(ListViewItem),
                     typeof(ComboBoxItem), typeof(MenuItem) })
            Set(app, type, Sized(type, app.TryFindResource(type) as Style,
                Keys.ListItemMinHeight));

        // Кнопочные стили строятся на AccentButtonStyle Fluent.
        var accent = app.TryFindResource("AccentButtonStyle") as Style;
        Set(app, Keys.PrimaryButton, Sized(typeof(Button), accent, Keys.ControlMinHeight));

        // DangerButton — тот же акцентный стиль, но с фоном Danger и белым текстом.
        {
            var danger = Sized(typeof(Button), accent, Keys.ControlMinHeight);
            var dangerColor = ToColor(GarvoraTokens.Brand.Danger);
            // The template finds keys in a style's own Resources before application ones, so these
            // brushes apply to this style alone. Brand.Danger is fixed, so the button looks the
            // same in light and dark mode.
            danger.Resources["AccentButtonBackground"] = new SolidColorBrush(dangerColor);
            danger.Resources["AccentButtonBackgroundPointerOver"] =
                new SolidColorBrush(dangerColor) { Opacity = 0.9 };
            danger.Resources["AccentButtonBackgroundPressed"] =
                new SolidColorBrush(dangerColor) { Opacity = 0.8 };
            danger.Resources["AccentButtonForeground"] = Brushes.White;
            danger.Resources["AccentButtonForegroundPointerOver"] = Brushes.White;
            danger.Resources["AccentButtonForegroundPressed"] = Brushes.White;
            Set(app, Keys.DangerButton, danger);
        }

        // IconButton — квадратная кнопка без фона и рамки: MinWidth равен
        // минимальной высоте, Padding нулевой.
        var iconBtn = Sized(typeof(Button), app.TryFindResource(typeof(Button)) as Style, Keys.ControlMinHeight);
        // MinWidth uses the same key as MinHeight, so at minimum size the button is square.
        iconBtn.Setters.Add(new Setter(FrameworkElement.MinWidthProperty,
                new DynamicResourceExtension(Keys.ControlMinHeight)));
        iconBtn.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        iconBtn.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        iconBtn.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        Set(app, Keys.IconButton, iconBtn);
    }

    /// <summary>
    /// Keeps an element at least as tall as the size under <paramref name="key"/> (and as wide when
    /// <paramref name="square"/>), following the resource when density changes.
    /// </summary>
    public static void TouchTarget(FrameworkElement element, string key, bool square)
    {
        element.SetResourceReference(FrameworkElement.MinHeightProperty, key);
        if (square)
            element.SetResourceReference(FrameworkElement.MinWidthProperty, key);
    }

    /// <summary>Стиль на основе базового с минимальной высотой и кеглем плотности; кнопкам ещё и отступы.</summary>
    private static Style Sized(Type target, Style? basedOn, string minHeightKey)
    {
        var style = new Style(target, basedOn);
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty,
            new DynamicResourceExtension(minHeightKey)));
        style.Setters.Add(new Setter(Control.FontSizeProperty,
            new DynamicResourceExtension(Keys.FontSize)));
        // Only the three button types get the density padding; other controls keep their own.
        if (target == typeof(Button) || target == typeof(ToggleButton)
            || target == typeof(RepeatButton))
        {
            style.Setters.Add(new Setter(Control.PaddingProperty,
                new DynamicResourceExtension(Keys.Padding)));
        }
        return style;
    }

    /// <summary>
    /// SystemEvents may raise this off the UI thread, so the check and any Apply are posted to the
    /// app's dispatcher.
    /// </summary>
    private static void OnSystemPreferenceChanged(
        object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only react once the theme is actually installed.
        if (_app is null || e.Category
            is not (UserPreferenceCategory.General or UserPreferenceCategory.Color
                    or UserPreferenceCategory.VisualStyle))
            return;

        // Перезагружать палитру только при смене темы или контраста.
        _app.Dispatcher.BeginInvoke(() =>
        {
            // Under high contrast, and on leaving it, every matching change reapplies; otherwise
            // only a flip of the resolved light/dark state does.
            if (ThemeResolver.IsDark(
                    Preferences.Theme,
                    SystemTheme.IsDark(),
                    Palette) != IsDark
                || SystemParameters.HighContrast || _highContrast)
                Apply(Preferences with { Language = GarvoraLanguage.Override });
        });
    }

    /// <summary>Имена и именование ресурсов дизайн-системы.</summary>
    public static class Keys
    {
        /// <summary>
        /// The styles bind to these same strings, so changing a value moves the resource every
        /// dynamic lookup reads.
        /// </summary>
        public const string ControlMinHeight = "Garvora.Density.ControlMinHeight";
        public const string FontSize = "Garvora.Density.FontSize";
        public const string TitleFontSize = "Garvora.Density.TitleFontSize";
        public const string CaptionFontSize = "Garvora.Density.CaptionFontSize";
        public const string IconSize = "Garvora.Density.IconSize";
        public const string Padding = "Garvora.Density.Padding";
        public const string ListItemMinHeight = "Garvora.Density.ListItemMinHeight";
        public const string NavItemMinHeight = "Garvora.Density.NavItemMinHeight";
        public const string Spacing = "Garvora.Density.Spacing";
        public const string TouchTarget = "Garvora.Density.TouchTarget";
        public const string PrimaryButton = "Garvora.Style.PrimaryButton";
        public const string DangerButton = "Garvora.Style.DangerButton";
        public const string IconButton = "Garvora.Style.IconButton";
        public const string Switch = "Garvora.Switch";
        public const string Radio = "Garvora.Radio";
    }
}
