using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Microsoft.Web.WebView2.Wpf;

namespace Garvora.Mail.UI.Screens;

public sealed partial class MailScreen : UserControl
{
    /// <summary>Sender-picker row: a mailbox, optionally with a delegated send-as address.</summary>
    private sealed record FromOption(string? MailboxId, string? SendAsId, string Label)
    {
        public override string ToString() => Label;
    }

    // ---- Sidebar ------------------------------------------------------------------------------

    /// <summary>One view entry: a <see cref="MailViewToggle"/> with the view's icon, its label in column layout, and a badge for a positive count.</summary>
    private UIElement NavItem(MailState s, MailView v, bool column)
    {
        var label = MailTexts.ViewName(v, s.Mailbox);
        var count = ViewCount(s, v);
        var on = s.View == v;
        var icon = new GarvoraIcon { Glyph = ViewGlyph(v), VerticalAlignment = VerticalAlignment.Center };
        UIElement content;
        if (column)
        {
            // Rail row: symbol, label and the count pill; the inbox count is highlighted.
            var dock = new DockPanel { LastChildFill = true };
            if (count > 0)
            {
                var pill = MailUx.Badge(count > 999 ? "999+" : count.ToString(CultureInfo.CurrentCulture), v.Kind == MailViewKind.Inbox);
                DockPanel.SetDock(pill, Dock.Right);
                dock.Children.Add(pill);
            }

            icon.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(icon, Dock.Left);
            dock.Children.Add(icon);
            dock.Children.Add(MailUx.Text(label, "Garvora.Text.Body", on));
            content = dock;
        }
        else
        {
            // Icon only, with a corner badge for a positive count; the tooltip names the view.
            var stack = new Grid();
            stack.Children.Add(icon);
            if (count > 0)
            {
                var pill = MailUx.Badge(count > 99 ? "99+" : count.ToString(CultureInfo.CurrentCulture), v.Kind == MailViewKind.Inbox);
                pill.HorizontalAlignment = HorizontalAlignment.Right;
                pill.VerticalAlignment = VerticalAlignment.Top;
                pill.Margin = new Thickness(0, -6, -10, 0);
                pill.RenderTransform = new ScaleTransform(0.8, 0.8);
                stack.Children.Add(pill);
            }

            content = stack;
        }

        var toggle = new MailViewToggle
        {
            Content = content,
            IsChecked = on,
            MinHeight = 40,
            MinWidth = 40,
            Margin = column ? new Thickness(6, 1, 6, 1) : new Thickness(4, 1, 4, 1),
            HorizontalContentAlignment = column ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
            // Column rows can carry the count pill: inset so it never meets the cell edge.
            Padding = column ? new Thickness(10, 4, 10, 4) : new Thickness(0),
            ToolTip = column ? (object?)null : label + (count > 0 ? $" · {count}" : ""),
        };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, typeof(ToggleButton));
        toggle.TestId(MailTexts.ViewTestId(v)).A11yName(label + (count > 0 ? $", {count}" : ""));
        toggle.Click += (_, _) => SelectView(v);
        return toggle;
    }

    /// <summary>Action entry: an icon button; in column layout it also shows the label and a positive count.</summary>
    private UIElement NavLink(string glyph, string label, string testId, int count, Action click, bool column)
    {
        if (!column)
        {
            return Centered(MailUx.IconButton(glyph, label, testId, click));
        }

        var dock = new DockPanel();
        if (count > 0)
        {
            var pill = MailUx.Badge(count.ToString(CultureInfo.CurrentCulture));
            DockPanel.SetDock(pill, Dock.Right);
            dock.Children.Add(pill);
        }

        var icon = new GarvoraIcon { Glyph = glyph, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);
        dock.Children.Add(MailUx.Text(label, "Garvora.Text.Caption", false, true));
        var button = new Button
        {
            Content = dock,
            // Same MinHeight as the view toggles above.
            MinHeight = 40,
            Margin = new Thickness(6, 1, 6, 1),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        button.TestId(testId).A11yName(label);
        button.Click += (_, _) => click();
        return button;
    }

    private static UIElement Centered(UIElement e)
    {
        if (e is FrameworkElement fe)
        {
            fe.HorizontalAlignment = HorizontalAlignment.Center;
        }

        return e;
    }

    private static UIElement NavDivider()
    {
        var divider = MailUx.Divider(false);
        divider.Margin = new Thickness(8, 6, 8, 6);
        return divider;
    }

    private void SelectView(MailView v)
    {
        ClearSelection();
        if (_compose == null && _s.Open != null)
        {
            _store.CloseMessage();
        }

        _ = _store.SelectViewAsync(v);
    }

    // Mailbox switcher: a context menu under the anchor, offered only when there are at least two mailboxes.
    private void OpenMailboxMenu(FrameworkElement anchor)
    {
        var s = _s;
        if (s.Mailboxes.Count < 2)
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var box in s.Mailboxes)
        {
            var row = new DockPanel { MinWidth = 220 };
            if (box.UnreadCount is { } unread && unread > 0)
            {
                var pill = MailUx.Badge(unread.ToString(CultureInfo.CurrentCulture), highlight: true).TestId("mail-unread-box-" + box.MailboxId);
                DockPanel.SetDock(pill, Dock.Right);
                row.Children.Add(pill);
            }

            var caption = new StackPanel();
            caption.Children.Add(MailUx.Text(BoxTitle(box), "Garvora.Text.Body", isActive: box.MailboxId == s.MailboxId));
            if (box.DisplayName.Trim().Length > 0)
            {
                caption.Children.Add(MailUx.Caption(box.Address));
            }

            row.Children.Add(caption);
            var item = new MenuItem { Header = row, IsChecked = box.MailboxId == s.MailboxId };
            item.TestId("mail-box-" + box.MailboxId).A11yName(box.Address + (box.UnreadCount is > 0 ? $", {box.UnreadCount}" : ""));
            var id = box.MailboxId;
            item.Click += (_, _) =>
            {
                MailUx.CloseMenu(item);
                ClearSelection();
                _store.SelectMailboxAsync(id);
            };
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private void OpenViewMenu(FrameworkElement anchor)
    {
        var s = _s;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var v in SystemViews(s))
        {
            Add(v);
        }

        var box = s.Mailbox;
        if (box != null && (box.Folders.Count > 0 || box.Labels.Count > 0))
        {
            menu.Items.Add(new Separator());
            foreach (var f in box.Folders)
            {
                Add(MailView.Folder(f.Id));
            }

            foreach (var l in box.Labels)
            {
                Add(MailView.Label(l.Id));
            }
        }

        // Account owners get a link to the unrouted queue in the web client.
        string? unUrl = null;
        if (s.Unrouted != null && s.IsAccountOwner)
        {
            unUrl = WebUrl(null, "unrouted");
            if (unUrl != null)
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(MailUx.MenuItem(MailStrings.ListUnroutedWeb, "mail-unrouted-web", () => OpenExternal(unUrl)));
            }
        }

        // Mail shared to me opens in the web client; the entry is hidden when nothing is shared.
        if (s.SharedToMe is { Total: > 0 })
        {
            var shUrl = WebUrl(null, "shared");
            if (shUrl != null)
            {
                menu.Items.Add(MailUx.MenuItem(MailStrings.ListSharedToMeWeb, "mail-shared-to-me-web", () => OpenExternal(shUrl)));
            }
        }

        menu.IsOpen = true;

        void Add(MailView v)
        {
            var count = ViewCount(s, v);
            var item = MailUx.MenuItem(MailTexts.ViewName(v, s.Mailbox) + (count > 0 ? $"  ·  {count}" : ""), MailTexts.ViewTestId(v), () => SelectView(v), s.View == v);
            item.Icon = new GarvoraIcon { Glyph = ViewGlyph(v) };
            menu.Items.Add(item);
        }
    }

    /// <summary>Remembers the list width the user dragged the splitter to.</summary>
    private void OnSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        RememberListWidth(_root.ColumnDefinitions[1].ActualWidth);
    }

    /// <summary>The drop hint goes away when the drag leaves.</summary>
    private void OnDragLeave(object sender, DragEventArgs e)
    {
        _dropHint.Visibility = Visibility.Collapsed;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Relayout();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _store.Changed -= OnChanged;
        _autosave.Stop();
    }

    private void OnRenderRequested(object? sender, EventArgs e)
    {
        _ = Dispatcher.BeginInvoke(() => Render(force: true));
    }

    /// <summary>Puts the nav list in its scrolling host and wires the list pane's two pickers.</summary>
    private void BuildNav()
    {
        _navScroll.Content = _nav;
        _navHost.Child = _navScroll;
        _navHost.TestId("mail-nav").A11yName(MailStrings.ViewMailboxes);
        _boxPicker.TestId("mail-box-picker").A11yName(MailStrings.ViewChooseMailbox);
        _boxPicker.Click += (_, _) => OpenMailboxMenu(_boxPicker);
        _viewPicker.TestId("mail-view-picker");
        _viewPicker.Click += (_, _) => OpenViewMenu(_viewPicker);
    }

    /// <summary>
    /// Redraws the nav when forced: the mailbox switcher, compose, the system views, the
    /// mailbox's folders and labels, the web-only queues, and the fold toggle. Rail mode shows
    /// icons, column mode labels and counts; picker mode leaves it to the list pane's pickers.
    /// </summary>
    private void RenderNav(MailState s, bool force)
    {
        if (!force) return;
        _boxPicker.Content = s.Mailbox is { } current ? BoxTitle(current) : MailStrings.ViewChooseMailbox;
        _viewPicker.Content = MailTexts.ViewName(s.View, s.Mailbox);
        _viewPicker.A11yName(MailTexts.ViewName(s.View, s.Mailbox));
        _nav.Children.Clear();
        if (_plan.Nav == MailNavMode.Picker) return;
        var column = _plan.Nav == MailNavMode.Column;
        if (s.Mailboxes.Count > 1)
        {
            UIElement switcher = null!;
            switcher = NavLink(MailUx.GlyphMail, s.Mailbox is { } box ? BoxTitle(box) : MailStrings.ViewChooseMailbox,
                "mail-box-switcher", 0, () => OpenMailboxMenu((FrameworkElement)switcher), column);
            _nav.Children.Add(switcher);
        }
        if (CanComposeAnywhere())
            _nav.Children.Add(NavLink(MailUx.GlyphCompose, MailStrings.ListCompose, "mail-nav-compose", 0, () => StartCompose(MailComposeMode.New), column));
        foreach (var v in SystemViews(s)) _nav.Children.Add(NavItem(s, v, column));
        if (s.Mailbox is { } mailbox && mailbox.Folders.Count + mailbox.Labels.Count > 0)
        {
            _nav.Children.Add(NavDivider());
            foreach (var f in mailbox.Folders) _nav.Children.Add(NavItem(s, MailView.Folder(f.Id), column));
            foreach (var l in mailbox.Labels) _nav.Children.Add(NavItem(s, MailView.Label(l.Id), column));
        }
        // The unrouted queue (account owners) and mail shared to me live in the web client.
        if (s.Unrouted != null && s.IsAccountOwner && WebUrl(null, "unrouted") is { } unUrl)
            _nav.Children.Add(NavLink(MailUx.GlyphWeb, MailStrings.ViewUnrouted, "mail-unrouted-web", s.Unrouted.Total, () => OpenExternal(unUrl), column));
        if (s.SharedToMe is { Total: > 0 } shared && WebUrl(null, "shared") is { } shUrl)
            _nav.Children.Add(NavLink(MailUx.GlyphWeb, MailStrings.ViewSharedToMe, "mail-shared-to-me-web", shared.Total, () => OpenExternal(shUrl), column));
        // Folding the column to a rail is offered where the column fits.
        if (_plan.Class == MailWidthClass.Wide)
        {
            _nav.Children.Add(NavDivider());
            _nav.Children.Add(NavLink(MailUx.GlyphMenu, column ? MailStrings.WinCollapseFolders : MailStrings.WinExpandFolders,
                "mail-nav-fold", 0, () => SetNavExpanded(!column), column));
        }
    }

    private void ApplyNavMode() => RenderNav(_s, force: true);

    /// <summary>The fixed views the open mailbox offers: snoozing needs organize, drafts a mailbox
    /// that can send, the trash the trash right.</summary>
    private static IEnumerable<MailView> SystemViews(MailState s) =>
        new[] { MailView.Inbox, MailView.Snoozed, MailView.Sent, MailView.Scheduled, MailView.Drafts, MailView.Trash }
            .Where(v => v.Kind switch
            {
                MailViewKind.Snoozed => s.Abilities.CanOrganize,
                MailViewKind.Scheduled or MailViewKind.Drafts => s.Abilities.CanSend,
                MailViewKind.Trash => s.Abilities.CanTrash,
                _ => true,
            });

    /// <summary>The count beside a view: the mailbox's unread for the inbox, the draft counts for drafts.</summary>
    private static int ViewCount(MailState s, MailView v) => v.Kind switch
    {
        MailViewKind.Inbox => s.Mailbox?.UnreadCount ?? 0,
        MailViewKind.Drafts => s.DraftCounts.Draft,
        MailViewKind.Scheduled => s.DraftCounts.Scheduled,
        _ => 0,
    };

    private static string ViewGlyph(MailView v) => v.Kind switch
    {
        MailViewKind.Snoozed => GarvoraIcons.Snooze,
        MailViewKind.Sent => GarvoraIcons.Send,
        MailViewKind.Scheduled => GarvoraIcons.ScheduleSend,
        MailViewKind.Drafts => GarvoraIcons.Drafts,
        MailViewKind.Trash => GarvoraIcons.Trash,
        MailViewKind.Folder => GarvoraIcons.Folder,
        MailViewKind.Label => GarvoraIcons.Labels,
        _ => GarvoraIcons.Inbox,
    };

    /// <summary>A mailbox's name: its display name, else its address.</summary>
    private static string BoxTitle(Mailbox box) => box.DisplayName.Trim().Length > 0 ? box.DisplayName : box.Address;
}
