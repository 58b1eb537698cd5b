using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Core.Platform;
using Garvora.UI.Controls;

namespace Garvora.App;

/// <summary>
/// The main window: the mode picker with one card per mode whose part is in the build; picking a
/// card creates that mode's real classes and shows its view in a <see cref="ScreenScaffold"/>,
/// whose Back returns to the picker.
/// </summary>
public sealed class AppShell
{
    private static readonly RoutedCommand Back = new();
    private readonly AppDataLayout _layout;
    private IDisposable? _running;

    public Window Window { get; } = new() { Title = "Garvora", Width = 1100, Height = 760 };

    public AppShell(AppDataLayout layout)
    {
        _layout = layout;
        Window.CommandBindings.Add(new CommandBinding(Back, (_, _) => ShowPicker()));
        Window.Closed += (_, _) => _running?.Dispose();
        ShowPicker();
    }

    /// <summary>The modes: title, description and what the card creates and shows.</summary>
    private IEnumerable<(string Id, string Title, string Description, Func<FrameworkElement> Open)> Modes()
    {
        yield break;
    }

    private void ShowPicker()
    {
        _running?.Dispose();
        _running = null;
        var cards = new WrapPanel { Margin = new Thickness(24) };
        foreach (var mode in Modes())
        {
            var card = new ModeCard { Title = mode.Title, Description = mode.Description, Margin = new Thickness(8) }
                .TestId("mode-" + mode.Id);
            var open = mode.Open;
            card.Click += (_, _) => Show(mode.Title, open());
            cards.Children.Add(card);
        }
        Window.Content = new ModePickerScaffold { Brand = "Garvora", Content = cards };
    }

    private void Show(string title, FrameworkElement view) =>
        Window.Content = new ScreenScaffold { Title = title, BackCommand = Back, Content = view };
}
