using System.Windows;
using System.Windows.Controls;
using Garvora.Device;

namespace Garvora.App.Pos;

/// <summary>The till's plain building blocks: text, buttons, columns and rows on the Garvora theme.</summary>
internal static class PosViews
{
    public static TextBlock Text(string text) => new() { Text = text, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

    public static Button Button(string text, Action click, bool enabled = true)
    {
        var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(10, 6, 10, 6), IsEnabled = enabled };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A button whose work runs on; a failure shows as the till's flash.</summary>
    public static Button Button(string text, Func<Task> click, PosMode till, bool enabled = true) => Button(text, async () =>
    {
        try { await click(); }
        catch (Exception ex) { till.Ports.Flash(ex.Message); }
    }, enabled);

    public static StackPanel Column(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        foreach (var child in children) panel.Children.Add(Detached(child));
        return panel;
    }

    public static WrapPanel Row(IEnumerable<UIElement> children)
    {
        var panel = new WrapPanel();
        foreach (var child in children) panel.Children.Add(Detached(child));
        return panel;
    }

    /// <summary>A field a sheet keeps across draws, out of the panel of the last draw: an element has one parent.</summary>
    public static UIElement Detached(UIElement child)
    {
        if (child is FrameworkElement { Parent: Panel old }) old.Children.Remove(child);
        return child;
    }
}

/// <summary>One page of the till: drawn again on the UI thread whenever one of the cells it shows changes; it stops
/// listening when another page replaces it.</summary>
internal abstract class PosPage : ContentControl, IDisposable
{
    private readonly List<Action> _unlisten = [];

    protected PosPage(PosMode till)
    {
        Till = till;
        Listen(till.Ports.Flashed);
    }

    protected PosMode Till { get; }

    protected void Listen<T>(StateCell<T> cell)
    {
        Action<T> changed = _ => Dispatcher.BeginInvoke(Draw);
        cell.Changed += changed;
        _unlisten.Add(() => cell.Changed -= changed);
    }

    /// <summary>Something the page undoes when it is replaced (an event it listens to).</summary>
    protected void OnStop(Action undo) => _unlisten.Add(undo);

    protected void Draw()
    {
        var body = Render();
        Content = Till.Ports.Flashed.Value is { } flash
            ? new DockPanel { Children = { Top(PosViews.Text(flash)), body } }
            : body;
    }

    private static UIElement Top(UIElement e)
    {
        DockPanel.SetDock(e, Dock.Top);
        return e;
    }

    protected abstract UIElement Render();

    public void Dispose()
    {
        foreach (var unlisten in _unlisten) unlisten();
    }
}
