using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>
/// Menu entry that shows the active app language and opens<see cref="LanguagePicker"/>.
/// <para>
/// Apps embed it in their own menu shells: <see cref="IsRow"/> lays it out as a menu row
/// (icon + title, value on the right), and setting <see cref="Compact"/> shows the bare ISO code
/// instead of the language name. The text always comes from<see cref="GarvoraLanguage.CurrentInfo"/>
/// and refreshes whenever the language changes.
/// </para>
/// </summary>
public class LanguageMenuButton: Button
{
    private bool _isRow;
    private bool _compact;

    private readonly TextBlock _title = new TextBlock
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0),
    };

    private readonly TextBlock _value = new TextBlock
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0),
    };

    public LanguageMenuButton()
    {
        // Constructor order: Build runs before any handler is attached, so the control has content
        // as soon as it is created. Refresh runs again on Loaded.
        TestIdExtensions.TestId(this, "app-language");
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(8);
        Cursor = Cursors.Hand;
        GarvoraTheme.TouchTarget(this, "Garvora.Density.TouchTarget", false);
        Build();

        // The returned task is discarded. Callers learn the outcome through LanguageChosen, not
        // through Click.
        Click += (_, _) => { _ = OpenAsync(); };

        // The handler on the static Changed event is attached only while loaded and removed on
        // Unloaded, so an unloaded button is not kept alive by it. Loaded and Unloaded may fire
        // several times, and each pair stays balanced. The Refresh here picks up changes made
        // while the button was unloaded.
        Loaded += (_, _) =>
        {
            GarvoraLanguage.Changed += OnLanguageChanged;
            Refresh();
        };

        Unloaded += (_, _) => GarvoraLanguage.Changed -= OnLanguageChanged;
    }

    /// <summary>
    /// Menu-row layout: the icon on the left and the language title between the icon and the
    /// current-language value on the right.
    /// Disables the whole-button centering so the row stretches across the button.
    /// </summary>
    public bool IsRow
    {
        get => _isRow;
        set
        {
            _isRow = value;
            Build();
        }
    }

    /// <summary>Compact toolbar-style layout: bare ISO code instead of the language name.</summary>
    public bool Compact
    {
        get => _compact;
        set
        {
            _compact = value;
            // Compact only changes the text, not the layout, so no rebuild is needed.
            Refresh();
        }
    }

    /// <summary>Raised after the language actually changes through the picker.</summary>
    public event EventHandler? LanguageChosen;

    /// <summary>ISO code in compact mode, display name otherwise.</summary>
    public string ValueText => _compact
        ? GarvoraLanguage.CurrentInfo.Code.ToUpperInvariant()
        : GarvoraLanguage.CurrentInfo.Name;

    /// <summary>
    /// Opens the shared global language dialog.
    /// Returns true if a language was chosen.
    /// </summary>
    public async Task<bool> OpenAsync()
    {
        // Stays on the UI thread, so LanguageChosen is raised there. If the button is in no
        // window, the owner is null and the dialog centres on the screen.
        bool changed = await LanguagePicker
            .OpenAsync(Window.GetWindow(this))
            .ConfigureAwait(true);

        if (changed)
        {
            LanguageChosen?.Invoke(this, EventArgs.Empty);
        }

        return changed;
    }

    private void Build()
    {
        // A new icon is created on every build because the previous one stays parented in the
        // discarded panel.
        GarvoraIcon icon = new GarvoraIcon { Concept = "language" };

        if (_isRow)
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The title and value blocks are reused across builds and must leave their old panel
            // before they are added here.
            Detach();
            // The icon stays in the default column 0.
            Grid.SetColumn(_title, 1);
            Grid.SetColumn(_value, 2);
            // In row layout the value is dimmed. The other layout restores full opacity because
            // the same block is reused.
            _value.Opacity = 0.7;

            row.Children.Add(icon);
            row.Children.Add(_title);
            row.Children.Add(_value);

            Content = row;
        }
        else
        {
            HorizontalContentAlignment = HorizontalAlignment.Center;

            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            Detach();
            _value.Opacity = 1;
            panel.Children.Add(icon);
            panel.Children.Add(_value);

            Content = panel;
        }

        Refresh();
    }

    /// <summary>
    /// Detaches the reused title/value<see cref="TextBlock"/>s before a layout rebuilds, so a block
    /// is never parented in two elements at once (WPF rejects that with an InvalidOperationException).
    /// </summary>
    private void Detach()
    {
        (_title.Parent as Panel)?.Children.Remove(_title);
        (_value.Parent as Panel)?.Children.Remove(_value);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread, and the text blocks can only be touched on
        // their own dispatcher.
        if (Dispatcher.CheckAccess())
        {
            Refresh();
        }
        else
        {
            _ = Dispatcher.BeginInvoke(new Action(Refresh));
        }
    }

    private void Refresh()
    {
        _title.Text = UiStrings.LanguageTitle;
        _value.Text = ValueText;

        // The accessible name stays fixed. The current language goes in the help text and the
        // tooltip.
        AutomationProperties.SetName(this, UiStrings.LanguageTitle);
        AutomationProperties.SetHelpText(this, GarvoraLanguage.CurrentInfo.Name);
        ToolTip = UiStrings.LanguageTitle + " · " + GarvoraLanguage.CurrentInfo.Name;
    }
}
