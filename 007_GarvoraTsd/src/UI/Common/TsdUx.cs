/*
 * Builds WPF elements in code for a touch-terminal screen: text, buttons, toggle chips, status
 * pills, clickable cards, UIA groups, and stack, wrap and dock layouts. Styles and theme brushes
 * are attached with SetResourceReference, so they follow resource changes. Arguments such as
 * colour, boldness or explicit brushes are set as local values, which take precedence over those
 * styles. Interactive elements get a UIA name and, when a test id is passed, an AutomationId.
 * Click handlers are plain Actions that never see the event arguments.
 */
using Garvora.UI;
using Garvora.UI.Controls;

namespace Garvora.Tsd.UI.Common;

using Windows = System.Windows;

/// <summary>
/// Тач-примитивы виджетного слоя: текст, кнопки с минимальной зоной касания <see cref="Touch"/>, чипы,
/// метки, карточки и раскладки. Стили и цвета темы подключаются по ключам ресурсов.
/// </summary>
public static class TsdUx
{
    /// <summary>Минимальная зона касания, пикс.</summary>
    public const Double Touch = 48;

    /// <summary>Кисть по ARGB-константе (прозрачность сложена в альфа-байт).</summary>
    public static Windows.Media.Brush Argb(UInt32 argb, Double alpha = 1)
    {
        // Only the alpha byte is scaled; the byte casts keep the low 8 bits of each shift to pick
        // red, green and blue. Example: 0xFF2E7D32 with alpha 0.16 gives alpha round(255 × 0.16) =
        // round(40.8) = 41 and RGB 2E, 7D, 32.
        var brush = new Windows.Media.SolidColorBrush(Windows.Media.Color.FromArgb(
            (Byte)Math.Round(((argb >> 24) & 0xff) * alpha), (Byte)(argb >> 16), (Byte)(argb >> 8), (Byte)argb));
        // A frozen brush is immutable, so one instance can be shared between elements and threads
        // without change tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>Кисть по RGB-константе (альфа = 0xff).</summary>
    public static Windows.Media.Brush Rgb(UInt32 rgb, Double alpha = 1) => Argb(0xff000000u | rgb, alpha);

    /// <summary>Текст по стилю <paramref name="style"/> (ключ стиля темы Garvora.Text.*).</summary>
    public static Windows.Controls.TextBlock Text(String text, String style = "Garvora.Text.Body",
        Windows.Media.Brush? color = null, Boolean bold = false, Boolean wrap = true)
    {
        // The ellipsis appears only when the text overflows its space, mostly when wrap is false.
        var block = new Windows.Controls.TextBlock
        {
            Text = text,
            TextWrapping = wrap ? Windows.TextWrapping.Wrap : Windows.TextWrapping.NoWrap,
            TextTrimming = Windows.TextTrimming.CharacterEllipsis
        };
        // The style is a dynamic reference, so it is re-applied if the theme resource under that
        // key changes.
        block.SetResourceReference(Windows.FrameworkElement.StyleProperty, style);
        // Foreground and FontWeight are set as local values after the style, so they win over the
        // style's setters.
        if (color != null) block.Foreground = color;
        if (bold) block.FontWeight = Windows.FontWeights.SemiBold;
        return block;
    }

    /// <summary>
    /// Shortcuts that keep Text's defaults (wrapping, no colour, not bold) and change only the
    /// style key.
    /// </summary>
    public static Windows.Controls.TextBlock Title(String text)   => Text(text, "Garvora.Text.Title");
    public static Windows.Controls.TextBlock Muted(String text)   => Text(text, "Garvora.Text.Muted");
    public static Windows.Controls.TextBlock Caption(String text) => Text(text, "Garvora.Text.Caption");
    public static Windows.Controls.TextBlock Section(String text) => Text(text, "Garvora.Text.Section");

    /// <summary>
    /// Кнопка высотой не меньше <see cref="Touch"/>; стиль по <paramref name="kind"/> (Primary/Danger).
    /// UIA: имя — подпись; AutomationId=<paramref name="testId"/>, если задан.
    /// </summary>
    public static Windows.Controls.Button Button(String label, String? testId, Action onClick,
        ButtonKind kind = ButtonKind.Normal, Boolean enabled = true)
    {
        var button = new Windows.Controls.Button
        {
            Content = label,
            MinHeight = Touch,
            Padding = new Windows.Thickness(14, 6, 14, 6),
            IsEnabled = enabled
        };
        // ButtonKind.Normal sets no style, so the button keeps whatever implicit style applies.
        if (kind == ButtonKind.Primary) button.SetResourceReference(Windows.FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        else if (kind == ButtonKind.Danger) button.SetResourceReference(Windows.FrameworkElement.StyleProperty, "Garvora.Style.DangerButton");
        if (testId != null) Windows.Automation.AutomationProperties.SetAutomationId(button, testId);
        // The UIA name is always the visible label; AutomationId is added only when a test id is
        // given.
        Windows.Automation.AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Кнопка-иконка с зоной <see cref="Touch"/>×<see cref="Touch"/> и именем для UIA.</summary>
    public static Windows.Controls.Button IconButton(String glyph, String name, String? testId, Action onClick)
    {
        // The content is a glyph with no text, so the tooltip and the UIA name carry the button's
        // readable name.
        var button = new Windows.Controls.Button
        {
            Content = new GarvoraIcon { Glyph = glyph },
            MinWidth = Touch, MinHeight = Touch,
            ToolTip = name
        };
        button.SetResourceReference(Windows.FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        if (testId != null) Windows.Automation.AutomationProperties.SetAutomationId(button, testId);
        Windows.Automation.AutomationProperties.SetName(button, name);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Плитка-чип для фильтров статуса: выбранность задаётся через IsChecked.</summary>
    public static Windows.Controls.Primitives.ToggleButton Chip(String label, Boolean selected, String? testId, Action onClick)
    {
        // ChipButton runs onClick instead of flipping IsChecked, so a click changes no state. The
        // owner must set IsChecked, for example by rebuilding the chip with a new selected value.
        var chip = new ChipButton(onClick)
        {
            Content = label,
            IsChecked = selected,
            MinHeight = 40,
            Padding = new Windows.Thickness(12, 4, 12, 4),
            Margin = new Windows.Thickness(0, 0, 6, 6)
        };
        // The right and bottom margins of 6 space the chips when they sit in a Wrap panel.
        if (testId != null) Windows.Automation.AutomationProperties.SetAutomationId(chip, testId);
        Windows.Automation.AutomationProperties.SetName(chip, label);
        return chip;
    }

    /// <summary>Цветная метка / бейдж состояния (текст обязателен: цвету не верим).</summary>
    public static Windows.Controls.Border Pill(String text, Windows.Media.Brush color, Windows.Media.Brush background, String? testId = null)
    {
        var pill = new Windows.Controls.Border
        {
            CornerRadius = new Windows.CornerRadius(12),
            Background = background,
            Padding = new Windows.Thickness(8, 2, 8, 2),
            Child = new Windows.Controls.TextBlock { Text = text, Foreground = color, FontWeight = Windows.FontWeights.SemiBold, FontSize = 12 },
            VerticalAlignment = Windows.VerticalAlignment.Center
        };
        // A pill without a test id gets neither an AutomationId nor an explicit UIA name.
        if (testId != null) { Windows.Automation.AutomationProperties.SetAutomationId(pill, testId); Windows.Automation.AutomationProperties.SetName(pill, text); }
        return pill;
    }

    /// <summary>
    /// Text uses the colour as given, and the background uses the same colour at 16% of its alpha.
    /// For 0xFFD32F2F the text alpha is 255 and the background alpha is round(255 × 0.16) = 41; a
    /// colour whose alpha byte is 0x80 gets round(128 × 0.16) = 20.
    /// </summary>
    public static Windows.Controls.Border Pill(String text, UInt32 argb, String? testId = null)
        => Pill(text, Argb(argb), Argb(argb, 0.16), testId);

    /// <summary>
    /// Кликабельная карточка-тайл: <c>Button</c> на плоском шаблоне с содержимым в рамке. Фон и обводка — из
    /// ресурсов темы; явные <paramref name="border"/>/<paramref name="background"/> перекрывают их.
    /// </summary>
    public static Windows.Controls.Button CardButton(Windows.UIElement content, String? testId, String name, Action onClick,
        Windows.Media.Brush? border = null, Windows.Media.Brush? background = null, Double borderWidth = 1)
    {
        var card = new Windows.Controls.Border
        {
            Child = content,
            CornerRadius = new Windows.CornerRadius(10),
            Padding = new Windows.Thickness(12),
            BorderThickness = new Windows.Thickness(borderWidth)
        };
        // The theme references come first. Assigning border or background afterwards replaces the
        // reference with a local value, which is how explicit brushes override the theme.
        card.SetResourceReference(Windows.Controls.Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Windows.Controls.Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        if (border != null) card.BorderBrush = border;
        if (background != null) card.Background = background;
        // The button adds no visuals of its own. Its template shows only the card, and the content
        // alignment is stretched so the card fills the button's area.
        var button = new Windows.Controls.Button
        {
            Content = card,
            HorizontalContentAlignment = Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Windows.VerticalAlignment.Stretch,
            Padding = new Windows.Thickness(0),
            BorderThickness = new Windows.Thickness(0),
            Background = Windows.Media.Brushes.Transparent,
            Cursor = Windows.Input.Cursors.Hand,
            Template = PlainTemplate()
        };
        if (testId != null) Windows.Automation.AutomationProperties.SetAutomationId(button, testId);
        Windows.Automation.AutomationProperties.SetName(button, name);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Минимальный шаблон кнопки: только содержимое, без визуальных состояний.</summary>
    private static Windows.Controls.ControlTemplate PlainTemplate()
    {
        // A ContentPresenter alone draws no hover, press or focus states. A new template is built
        // on each call.
        return new Windows.Controls.ControlTemplate(typeof(Windows.Controls.Button)) { VisualTree = new Windows.FrameworkElementFactory(typeof(Windows.Controls.ContentPresenter)) };
    }

    /// <summary>
    /// Группа для UIA: контейнер с AutomationId=<paramref name="testId"/> и (если задано) именем;
    /// сам не принимает фокус и не участвует в переходе по Tab.
    /// </summary>
    public static Windows.Controls.UserControl Group(String testId, Windows.UIElement content, String? name = null)
    {
        // The group cannot take focus itself, so Tab moves straight into its content.
        var group = new Windows.Controls.UserControl { Content = content, IsTabStop = false, Focusable = false };
        Windows.Automation.AutomationProperties.SetAutomationId(group, testId);
        if (name != null) Windows.Automation.AutomationProperties.SetName(group, name);
        return group;
    }

    public static Windows.Controls.StackPanel Row(params Windows.UIElement[] children)
    {
        var panel = new Windows.Controls.StackPanel { Orientation = Windows.Controls.Orientation.Horizontal };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static Windows.Controls.StackPanel Column(Double spacing, params Windows.UIElement[] children)
    {
        var panel = new Windows.Controls.StackPanel();
        foreach (var child in children)
        {
            // Spacing replaces the top margin of every FrameworkElement except the first and keeps
            // its other margins. Example: spacing 8 with three children gives the second and third
            // a top margin of 8. Children that are not FrameworkElements get no spacing.
            if (child is Windows.FrameworkElement element && panel.Children.Count > 0)
                element.Margin = new Windows.Thickness(element.Margin.Left, spacing, element.Margin.Right, element.Margin.Bottom);
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>Разделительная линия (стиль Garvora.Divider).</summary>
    public static Windows.Controls.Border Divider()
    {
        // The margin is a local value, so a Margin setter in the Garvora.Divider style does not
        // override it.
        var line = new Windows.Controls.Border { Margin = new Windows.Thickness(0, 8, 0, 8) };
        line.SetResourceReference(Windows.FrameworkElement.StyleProperty, "Garvora.Divider");
        return line;
    }

    /// <summary>Двухколоночный сплит «список | панель действий»: панель прижата вправо, список заполняет остальное.</summary>
    public static Windows.Controls.DockPanel Split(Windows.UIElement left, Windows.UIElement right)
    {
        // Order matters: right is added first and docked right, and left is added last, so
        // LastChildFill makes it take the remaining space. Reversed, left would dock left by
        // default and right would fill.
        var dock = new Windows.Controls.DockPanel { LastChildFill = true };
        Windows.Controls.DockPanel.SetDock(right, Windows.Controls.Dock.Right);
        dock.Children.Add(right);
        dock.Children.Add(left);
        return dock;
    }

    public static Windows.Controls.WrapPanel Wrap(params Windows.UIElement[] children)
    {
        var panel = new Windows.Controls.WrapPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
}

/// <summary>
/// Чип-переключатель: нажатие вызывает обработчик вместо самостоятельного переключения; состояние задаёт владелец.
/// </summary>
public sealed class ChipButton(Action onToggle) : Windows.Controls.Primitives.ToggleButton
{
    /// <summary>
    /// base.OnToggle is not called, so a click never changes IsChecked; only the owner's handler
    /// runs.
    /// </summary>
    protected override void OnToggle() => onToggle();
}
