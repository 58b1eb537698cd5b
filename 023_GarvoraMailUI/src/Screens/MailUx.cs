using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Mail.UI.Screens;

/// <summary>
/// The mail screen's widget primitives: themed text, icon and text buttons, menu items, chips,
/// badges and UIA groups, desktop-sized. Styles and colours come from the 018 theme by resource
/// key; the glyphs are Segoe Fluent codes, the shared ones from <see cref="GarvoraIcons"/>.
/// </summary>
internal static class MailUx
{
    public const string GlyphAttach = GarvoraIcons.Attach;
    public const string GlyphBack = GarvoraIcons.Back;
    public const string GlyphCheck = "\uE73E";
    public const string GlyphClose = "\uE711";
    public const string GlyphCompose = GarvoraIcons.Compose;
    public const string GlyphDown = "\uE70D";
    public const string GlyphForward = GarvoraIcons.Forward;
    public const string GlyphMail = GarvoraIcons.Mail;
    public const string GlyphMenu = GarvoraIcons.Menu;
    public const string GlyphMore = GarvoraIcons.More;
    public const string GlyphMove = GarvoraIcons.Folder;
    public const string GlyphRefresh = GarvoraIcons.Refresh;
    public const string GlyphReply = GarvoraIcons.Reply;
    public const string GlyphReplyAll = GarvoraIcons.ReplyAll;
    public const string GlyphRestore = "\uE7A7";
    public const string GlyphSave = "\uE74E";
    public const string GlyphSearch = GarvoraIcons.Search;
    public const string GlyphSend = GarvoraIcons.Send;
    public const string GlyphStar = GarvoraIcons.Star;
    public const string GlyphStarFilled = "\uE735";
    public const string GlyphTrash = GarvoraIcons.Trash;
    public const string GlyphUnread = GarvoraIcons.MarkUnread;
    public const string GlyphUp = "\uE70E";
    public const string GlyphWarning = "\uE7BA";
    public const string GlyphWeb = GarvoraIcons.OpenWeb;

    /// <summary>A theme style by key; null before the theme is installed.</summary>
    public static Style? Style(string key) => Application.Current?.TryFindResource(key) as Style;

    /// <summary>One line of text in a theme text style. Active text is accented, secondary text
    /// muted; bold, emphasis and active text are semibold.</summary>
    public static TextBlock Text(string text, string style = "Garvora.Text.Body", bool isActive = false,
        bool secondary = false, bool bold = false, bool emphasis = false)
    {
        var block = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        block.SetResourceReference(FrameworkElement.StyleProperty, style);
        if (bold || emphasis || isActive) block.FontWeight = FontWeights.SemiBold;
        if (isActive) block.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Accent.Brush");
        else if (secondary) block.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        return block;
    }

    public static TextBlock Muted(string text, bool wrap = false, bool multiline = false, bool center = false)
    {
        var block = Text(text, "Garvora.Text.Muted");
        if (wrap || multiline) block.TextWrapping = TextWrapping.Wrap;
        if (center) block.TextAlignment = TextAlignment.Center;
        return block;
    }

    public static TextBlock Caption(string text, bool muted = false) => Text(text, "Garvora.Text.Caption", secondary: muted);

    /// <summary>An icon button named for UIA and the tooltip; a label, when given, shows beside the icon.</summary>
    public static Button IconButton(string glyph, string name, string testId, Action onClick, string? label = null)
    {
        var icon = new GarvoraIcon { Glyph = glyph, VerticalAlignment = VerticalAlignment.Center };
        var button = new Button
        {
            Content = label is null ? icon
                : Row(icon, new TextBlock { Text = label, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }),
            MinWidth = 40, MinHeight = 40, ToolTip = name,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        button.TestId(testId).A11yName(name);
        button.Click += (_, _) => onClick();
        return button;
    }

    public static Button Button(string label, string testId, Action onClick)
    {
        var button = new Button { Content = label, MinHeight = 36, Padding = new Thickness(12, 4, 12, 4) };
        button.TestId(testId).A11yName(label);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A filter chip; its check state is rebuilt from the state on the next render.</summary>
    public static ToggleButton Chip(string label, bool selected, string testId, Action onClick)
    {
        var chip = new ToggleButton { Content = label, IsChecked = selected, MinHeight = 32, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 0, 6, 6) };
        chip.TestId(testId).A11yName(label);
        chip.Click += (_, _) => onClick();
        return chip;
    }

    public static MenuItem MenuItem(string header, string testId, Action onClick, bool isChecked = false, string? accelerator = null)
    {
        var item = new MenuItem { Header = header, IsChecked = isChecked, InputGestureText = accelerator ?? "" };
        item.TestId(testId).A11yName(header);
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>Closes the menu an item sits in (an item with a custom header leaves it open).</summary>
    public static void CloseMenu(MenuItem item)
    {
        if (item.Parent is ContextMenu menu) menu.IsOpen = false;
    }

    /// <summary>Focuses after the pending layout pass, so a pane made visible just now can take it.</summary>
    public static void Focus(UIElement element) =>
        element.Dispatcher.BeginInvoke(() => element.Focus(), DispatcherPriority.Input);

    public static bool IsTextInput(IInputElement? focused) => focused is TextBoxBase or PasswordBox;

    /// <summary>A UIA group with an id and a name; it takes no focus and no Tab stop itself.</summary>
    public static UserControl Group(string testId, UIElement content, string name) =>
        new UserControl { Content = content, IsTabStop = false, Focusable = false }.TestId(testId).A11yName(name);

    public static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static Border Divider(bool spaced = true)
    {
        var line = new Border { Margin = spaced ? new Thickness(0, 8, 0, 8) : new Thickness(0) };
        line.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Divider");
        return line;
    }

    /// <summary>A count pill; the highlighted one is accent-filled.</summary>
    public static Border Badge(string text, bool highlight = false)
    {
        var label = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        if (highlight) label.Foreground = Brushes.White;
        var pill = new Border { Child = label, CornerRadius = new CornerRadius(9), MinWidth = 18, Padding = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        pill.SetResourceReference(Border.BackgroundProperty, highlight ? "Garvora.Brand.Accent.Brush" : "Garvora.Brand.SurfaceAlt.Brush");
        return pill;
    }
}

/// <summary>A navigation entry, checked when its view is the open one. A click only reports: the
/// check follows the store's view on the next render, so clicking the open view never unchecks it.</summary>
internal sealed class MailViewToggle : ToggleButton
{
    protected override void OnToggle() { }
}

/// <summary>A command over a delegate, for a banner's action.</summary>
internal sealed class RelayCommand(Action run) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}
