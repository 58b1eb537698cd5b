/*
 * Wires a filter bar, a lead list and a side panel to the leads controller, and every control only
 * calls the controller. The controller's Changed event redraws everything from its Ui state on the
 * UI thread. One Render pass sets the notice, the conflict row, the list's items and selection,
 * the opened lead's details and whether the actions can be used. No control keeps its own copy of
 * that state.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Data;
using Garvora.Business.Leads;
using Garvora.UI.Controls;

namespace Garvora.App.Business;

/// <summary>The leads route (<see cref="LeadsController"/>): the location's callbacks, site forms, popups and
/// contact messages, by channel and open state; the one opened shows its fields and is taken in work or released
/// (taken over from another holder when asked), and a callback is marked done or dismissed.</summary>
internal sealed class LeadsPage : DockPanel
{
    public LeadsPage(BusinessEnv env, LeadsController leads)
    {
        Margin = new Thickness(16);
        // The first item is the string "All", so SelectedItem as LeadChannel? is null for it and a
        // channel otherwise. SetChannel(null) is therefore what "All" sends.
        var channel = new ComboBox { ItemsSource = new object[] { "All" }.Concat(Enum.GetValues<LeadChannel>().Cast<object>()).ToList(), SelectedIndex = 0, Margin = new Thickness(0, 0, 8, 0) };
        channel.SelectionChanged += (_, _) => leads.SetChannel(channel.SelectedItem as LeadChannel?);
        var onlyOpen = new CheckBox { Content = "Only open", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        onlyOpen.Click += (_, _) => leads.SetOnlyOpen(onlyOpen.IsChecked == true);
        var notice = RoutePage.Label();
        RoutePage.Bar(this, RoutePage.LocationPicker(env, l => leads.SelectAsync(l.Id)), channel, onlyOpen,
            RoutePage.Act("Refresh", leads.RefreshAsync), notice, RoutePage.Act("OK", leads.DismissNotice));
        // Opened reads the controller's state at click time, so each button acts on the lead open
        // then, or does nothing when none is.
        Lead? Opened() => leads.Ui.Opened;
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var conflict = RoutePage.Label();
        // Take over acts on the lead held in the conflict, not on the opened one, and passes
        // force: true. Leave it only dismisses the conflict.
        var takeOver = RoutePage.Row(conflict,
            RoutePage.Act("Take over", () => leads.Ui.Conflict is { } l ? leads.ClaimAsync(l, release: false, force: true) : Task.CompletedTask),
            RoutePage.Act("Leave it", leads.DismissConflict));
        var actions = RoutePage.Row(
            RoutePage.Act("Take in work", () => Opened() is { } l ? leads.ClaimAsync(l, release: false) : Task.CompletedTask),
            RoutePage.Act("Release", () => Opened() is { } l ? leads.ClaimAsync(l, release: true) : Task.CompletedTask),
            RoutePage.Act("Done", () => Opened() is { } l ? leads.MarkAsync(l, Leads.MarkDone) : Task.CompletedTask),
            RoutePage.Act("Dismiss", () => Opened() is { } l ? leads.MarkAsync(l, Leads.MarkDismissed) : Task.CompletedTask),
            RoutePage.Act("Close", leads.CloseDetail));
        var side = new StackPanel { Width = 320, Margin = new Thickness(12, 0, 0, 0), Children = { actions, takeOver, detail } };
        DockPanel.SetDock(side, Dock.Right);
        Children.Add(side);
        var list = new ListBox();
        // Render rebuilds the items with the open lead's row selected. The RowKey check keeps a
        // selection of the lead already open from opening it again.
        list.SelectionChanged += (_, _) => { if ((list.SelectedItem as ListBoxItem)?.Tag is Lead l && l.RowKey != leads.Ui.OpenRowKey) leads.Open(l); };
        var body = new ContentControl();
        Children.Add(body);
        void Render()
        {
            var ui = leads.Ui;
            notice.Text = ui.Notice?.ToString() ?? "";
            takeOver.Visibility = ui.Conflict is null ? Visibility.Collapsed : Visibility.Visible;
            conflict.Text = ui.Conflict is { } held ? $"Taken by {ui.ClaimOf(held)?.Name}" : "";
            body.Content = ui.Snapshot is null ? new LoadingBox()
                : ui.Visible.Count == 0 ? new EmptyState { Title = "No leads" } : list;
            list.ItemsSource = ui.Visible.Select(l => new ListBoxItem
            {
                Tag = l, IsSelected = l.RowKey == ui.OpenRowKey,
                Content = $"{l.Channel} · {ui.StateOf(l)}{(ui.ClaimOf(l) is { } c ? " · " + (ui.IsMine(l) ? "mine" : c.Name) : "")}\n{l.Name} {l.Phone} {l.Email} · {l.At}",
            }).ToList();
            // Group, summary, page link and each field as "Label: Value" go one per line, and
            // empty ones are left out.
            detail.Text = ui.Opened is { } o
                ? string.Join("\n", new[] { o.Group, o.Summary, o.PageUrl }.Concat(o.Fields.Select(f => $"{f.Label}: {f.Value}")).Where(s => !string.IsNullOrEmpty(s)))
                : "";
            // Actions stay disabled while any row is busy, not only the opened one, and also when
            // nothing is opened.
            actions.IsEnabled = ui.BusyRowKey is null && ui.Opened is not null;
        }
        // Every change in the controller redraws the whole page, so Render must stay cheap and
        // depend only on leads.Ui.
        leads.Changed += _ => this.OnUi(Render);
    }
}
