/*
 * Gives the back office's tabs one frame: Actions is docked on top and Status at the bottom. List
 * is added last, so DockPanel's default last-child fill hands it the remaining space. Subclasses
 * implement LoadAsync, which runs on every Loaded. They add inputs with Field and buttons with
 * Action, and fill the list with Show, keeping each row in its item's Tag for Selected to read
 * back.
 */
using System.Windows;
using System.Windows.Controls;

namespace Garvora.App.Business;

/// <summary>The plain frame the back office's tabs share: their actions on top, the list, a status line under it.</summary>
internal abstract class TabPage : DockPanel
{
    protected readonly WrapPanel Actions = new() { Margin = new Thickness(4) };
    protected readonly ListBox List = new();
    protected readonly TextBlock Status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };

    protected TabPage()
    {
        SetDock(Actions, Dock.Top);
        SetDock(Status, Dock.Bottom);
        Children.Add(Actions);
        Children.Add(Status);
        Children.Add(List);
        Loaded += async (_, _) => await Run(LoadAsync);
    }

    protected abstract Task LoadAsync();

    /// <summary>
    /// This returns the row object Show stored in the item's Tag, or null when nothing is selected
    /// or the row is of another type.
    /// </summary>
    protected T? Selected<T>() where T : class => (List.SelectedItem as ListBoxItem)?.Tag as T;

    protected void Show<T>(IEnumerable<T> rows, Func<T, string> text)
    {
        // Show replaces the list's items entirely rather than merging them, so the current
        // selection is lost.
        List.Items.Clear();
        foreach (var row in rows) List.Items.Add(new ListBoxItem { Content = text(row), Tag = row });
    }

    protected TextBox Field(double width = 120)
    {
        var box = new TextBox { Width = width, Margin = new Thickness(2) };
        Actions.Children.Add(box);
        return box;
    }

    protected void Action(string text, Func<Task> run)
    {
        var button = new Button { Content = text, Margin = new Thickness(2) };
        button.Click += async (_, _) => await Run(run);
        Actions.Children.Add(button);
    }

    /// <summary>
    /// Every exception is caught and its message written to Status. A failing load or button action
    /// therefore never escapes the event handler.
    /// </summary>
    protected async Task Run(Func<Task> run)
    {
        try { await run(); }
        catch (Exception e) { Status.Text = e.Message; }
    }

    protected void Report(Garvora.Core.Models.SignalResult result) =>
        Status.Text = result.Success ? "Saved" : "Not saved: " + result.Error;
}
