/*
 * Builds and refreshes the mail screen's list pane. BuildList creates the header bar, search row,
 * filter chips, banners, bulk bar and message list, and RenderList repaints them from a MailState
 * snapshot. The list body switches between a loading skeleton, an empty-state message and a cached
 * list holder. Back closes open layers in a fixed order, and the overlay helpers show modal
 * content such as the shortcut sheet over a dimming scrim. User actions go through the store for
 * search, refresh, load-more and closing a message, and the _userClick flag marks selection
 * changes that come from pointer or navigation-key input.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Strings;
using Garvora.UI.Controls;

namespace Garvora.Mail.UI.Screens;

/// <summary>Mail application screen: mailbox and folder chips, search, list, reader and compose overlay.</summary>
public sealed partial class MailScreen
{
    /// <summary>Handles a back action by closing the topmost open layer: overlay, compose, reader, selection or search.</summary>
    /// <returns><see langword="true" /> when handled.</returns>
    private bool Back()
    {
        // The overlay is checked first, so it is the first layer a back action closes; hiding it
        // also returns focus to the list.
        if (_overlay.Visibility == Visibility.Visible)
        {
            HideOverlay();
            return true;
        }

        // While a dialog is open the back action is reported unhandled here, so compose, the
        // reader and the selection underneath stay as they are.
        if (_dialogs.IsOpen)
        {
            return false;
        }

        if (_compose != null)
        {
            // The close runs without waiting and without saving, and the method reports handled at
            // once.
            _ = CloseComposeAsync(save: false);
            return true;
        }

        // Back closes the open message only in single-pane layout, where the reader takes the
        // list's place; focus then goes back to the list.
        if (_s.Open != null && _plan.SinglePane)
        {
            _store.CloseMessage();
            MailUx.Focus(_list);
            return true;
        }

        // Selection is checked before search, so with both active the first back clears the
        // selection and keeps the search.
        if (_sel.IsMulti)
        {
            ClearSelection();
            return true;
        }

        if (_s.SearchActive)
        {
            // The field is cleared here because RenderList copies SearchText into the field only
            // when the field lacks keyboard focus.
            _search.Text = "";
            _ = _store.ClearSearchAsync();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Mailboxes are refreshed before the message list, and local drafts are synced last and only
    /// when some exist; ConfigureAwait(true) keeps each continuation on the UI thread.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        await _store.RefreshMailboxesAsync().ConfigureAwait(true);
        await _store.RefreshAsync().ConfigureAwait(true);

        if (_store.HasLocalDrafts)
        {
            await _store.SyncLocalDraftsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// True when at least one mailbox allows composing under the current account-owner setting;
    /// false when there are no mailboxes.
    /// </summary>
    private bool CanComposeAnywhere() => _s.Mailboxes.Any(b => MailboxAbilities.For(b, _opt.IsAccountOwner).CanCompose);

    /// <summary>
    /// Builds a chord-to-command table from the keymap help, wraps it in a scrollable centred card
    /// with a close button, shows it in the overlay and focuses the close button.
    /// </summary>
    private void ShowShortcuts()
    {
        Grid grid = new()
        {
            Margin = new(0, 8, 0, 0),
        };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        int row = 0;

        // Each help entry gets one auto-height row, with the chord in column 0 and its command
        // name in the star-sized column 1.
        foreach ((var chord, var command) in MailKeymap.Help)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var keys = MailUx.Text(chord, "Garvora.Text.Body", emphasis: true);
            keys.Margin = new(0, 3, 24, 3);
            var name = MailUx.Text(CommandName(command), "Garvora.Text.Body", secondary: true);
            name.Margin = new(0, 3, 0, 3);
            Grid.SetRow(keys, row);
            Grid.SetRow(name, row);
            Grid.SetColumn(name, 1);
            grid.Children.Add(keys);
            grid.Children.Add(name);
            row++;
        }

        DockPanel header = new();
        // The close button is docked right and added before the title, so the title fills the
        // remaining width.
        var close = MailUx.IconButton(MailUx.GlyphClose, MailStrings.CommonClose, "mail-shortcuts-close", HideOverlay);
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(MailUx.Text(MailStrings.WinShortcuts, "Garvora.Text.Title", secondary: true));
        StackPanel stack = new();
        stack.Children.Add(header);
        stack.Children.Add(grid);

        Border box = new()
        {
            Padding = new(20),
            CornerRadius = new(10),
            MaxWidth = 520,
            MaxHeight = 560,
            Margin = new(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
        box.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        ShowOverlay(MailUx.Group("mail-shortcuts", box, MailStrings.WinShortcuts));
        MailUx.Focus(close);
    }

    /// <summary>
    /// Maps a command to its display label; ToggleUnread joins two labels with " / ", and any
    /// command not listed gets an empty name.
    /// </summary>
    private static string CommandName(MailCommand c) => c switch
    {
        MailCommand.Next => MailStrings.MsgNext,
        MailCommand.Previous => MailStrings.MsgPrevious,
        MailCommand.Open => MailStrings.AttOpen,
        MailCommand.Back => MailStrings.CommonBack,
        MailCommand.Reply => MailStrings.MsgReply,
        MailCommand.ReplyAll => MailStrings.MsgReplyAll,
        MailCommand.Forward => MailStrings.MsgForward,
        MailCommand.Delete => MailStrings.MsgTrash,
        MailCommand.Compose => MailStrings.ComposeNewMessage,
        MailCommand.Refresh => MailStrings.CommonRefresh,
        MailCommand.Search => MailStrings.ListSearchHint,
        MailCommand.ToggleUnread => MailStrings.MsgMarkUnread + " / " + MailStrings.MsgMarkRead,
        MailCommand.Send => MailStrings.ComposeSend,
        MailCommand.Shortcuts => MailStrings.WinShortcuts,
        _ => "",
    };

    /// <summary>
    /// Previous overlay content is discarded. The scrim is added first so the content sits above
    /// it, and a left click on the dimmed area hides the overlay.
    /// </summary>
    private void ShowOverlay(UIElement content)
    {
        _overlay.Children.Clear();
        Border scrim = new()
        {
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)),
        };
        scrim.MouseLeftButtonDown += (_, _) => HideOverlay();
        _overlay.Children.Add(scrim);
        _overlay.Children.Add(content);
        _overlay.Visibility = Visibility.Visible;
    }

    private void HideOverlay()
    {
        // Collapses and empties the overlay, then gives keyboard focus back to the message list.
        _overlay.Visibility = Visibility.Collapsed;
        _overlay.Children.Clear();
        MailUx.Focus(_list);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Files are accepted only while compose is open, and the drop hint is shown or hidden on
        // every drag-over to match.
        var accept = _compose != null && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = accept ? DragDropEffects.Copy : DragDropEffects.None;
        _dropHint.Visibility = accept ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // The hint is hidden before the checks, so it disappears even when the drop is ignored.
        _dropHint.Visibility = Visibility.Collapsed;
        // The drop is ignored when there is no compose or the payload is not an array of file
        // paths.
        if (_compose == null ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        e.Handled = true;
        AttachFiles(paths);
    }

    private void BuildList()
    {
        DockPanel bar = new()
        {
            Margin = new(10, 8, 6, 2),
        };
        // The icon button's own action does nothing; the menu opens from a separate Click handler
        // so that handler can pass the button itself to OpenMoreMenu.
        var more = MailUx.IconButton(MailUx.GlyphMore, MailStrings.CommonMore, "mail-more", () => { });
        more.Click += (_, _) => OpenMoreMenu(more);
        var refresh = MailUx.IconButton(MailUx.GlyphRefresh, MailStrings.CommonRefresh, "mail-refresh", () => _ = RefreshAllAsync());
        StackPanel right = MailUx.Row(refresh, more);
        // A close button appears only when the options supply a close action; inserting it at
        // index 0 puts it left of refresh and more.
        Action? close = _opt.Close;
        if (close != null)
        {
            right.Children.Insert(0, MailUx.IconButton(MailUx.GlyphBack, MailStrings.CommonClose, "mail-home-close", close));
        }
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        StackPanel title = new() { VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(_listTitle);
        title.Children.Add(_listSubtitle);
        bar.Children.Add(title);
        _listTop.Children.Add(bar);

        Grid searchRow = new()
        {
            Margin = new(10, 4, 10, 0),
        };
        _search.TestId("mail-search-field").A11yName(MailStrings.ListSearchHint);
        // Return runs the search with the current filter, while typing alone only updates the hint
        // and the clear button.
        _search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                _ = _store.SearchAsync(_search.Text, _s.Filter);
            }
        };
        _search.TextChanged += (_, _) => UpdateSearchChrome();
        // The hint shares the grid cell with the text box, so it ignores hit testing to let clicks
        // reach the box; the 32-unit left margin keeps it clear of the search glyph.
        _searchHint.IsHitTestVisible = false;
        _searchHint.Margin = new(32, 0, 0, 0);
        _searchHint.VerticalAlignment = VerticalAlignment.Center;
        GarvoraIcon searchGlyph = new()
        {
            Glyph = MailUx.GlyphSearch,
            Margin = new(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
        };
        searchGlyph.TestId("mail-search");
        _searchClear = MailUx.IconButton(MailUx.GlyphClose, MailStrings.ListSearchClear, "mail-search-clear", () =>
        {
            _search.Text = "";
            _ = _store.ClearSearchAsync();
        });
        _searchClear.HorizontalAlignment = HorizontalAlignment.Right;
        _searchClear.MinHeight = _searchClear.MinWidth = 32;
        searchRow.Children.Add(_search);
        searchRow.Children.Add(_searchHint);
        searchRow.Children.Add(searchGlyph);
        searchRow.Children.Add(_searchClear);
        _listTop.Children.Add(searchRow);

        _listTop.Children.Add(_filters);
        _listTop.Children.Add(_banners);
        _listTop.Children.Add(_bulkBar);
        _bulkBar.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.AccentSoft.Brush");

        DockPanel.SetDock(_listTop, Dock.Top);
        _listPane.Children.Add(_listTop);

        // Each row model is drawn by a MailRowView created from the item template.
        _list.ItemsSource = _rows;
        _list.ItemTemplate = new()
        {
            VisualTree = new FrameworkElementFactory(typeof(MailRowView)),
        };
        _list.TestId("mail-list").A11yName(MailStrings.CommonMail);
        _list.SelectionChanged += OnListSelection;
        // Invoking a row that is not the sole selection selects it. Invoking the sole selected row
        // opens it unless it is already the open message. _userClick stays true while that change
        // happens.
        _list.ItemInvoked += item =>
        {
            if (item is not MailRowModel row)
            {
                return;
            }

            _userClick = true;
            if (!ReferenceEquals(_list.SelectedItem, row) || _list.SelectedItems.Count != 1)
            {
                _list.SelectedItem = row;
            }
            else if (row.Id != _s.Open?.MessageId)
            {
                OpenRow(row);
            }
            _userClick = false;
        };
        // A mouse press sets _userClick only when it lands on an item and clears it otherwise.
        _list.PreviewMouseLeftButtonDown += (_, e) => _userClick = ItemUnder(e.OriginalSource as DependencyObject) != null;
        _list.PreviewKeyDown += (_, e) =>
        {
            // Navigation keys mark the next selection change as user-driven. Ctrl+A is handled
            // here and selects every row.
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)
            {
                _userClick = true;
            }
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                _list.SelectAll();
            }
        };
        _list.ContextMenuOpening += OnRowMenu;
        _list.ContextMenu = new ContextMenu();
        // ScrollChanged is a routed event raised by the list's inner ScrollViewer, so it is
        // attached with AddHandler.
        _list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnListScroll));
        // Rows start non-dense; ApplyListMode later applies the layout plan's density.
        MailRowView.SetDense(_list, false);

        // A compose button is pinned bottom-right over the list body, and RenderList decides when
        // it is visible.
        _listCompose = new()
        {
            Content = MailUx.Row(
                new GarvoraIcon { Glyph = MailUx.GlyphCompose, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = MailStrings.ListCompose, Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }),
            MinHeight = 44,
            Padding = new(16, 4, 18, 4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 16, 16),
        };
        _listCompose.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        _listCompose.TestId("mail-compose-fab").A11yName(MailStrings.ListCompose);
        _listCompose.Click += (_, _) => StartCompose(MailComposeMode.New);
        _listGrid.Children.Add(_listBody);
        _listGrid.Children.Add(_listCompose);
        _listPane.Children.Add(_listGrid);
        UpdateSearchChrome();
    }

    private void ApplyListMode()
    {
        // Applies the plan's row density and third-line setting, then forces a full re-render.
        MailRowView.SetDense(_list, _plan.DenseRows);
        MailRowView.SetThirdLine(_list, _plan.ThirdLine);
        RenderList(_s, true);
    }

    private void FocusSearch()
    {
        // In single-pane layout an open message hides the list, so it is closed before search gets
        // focus; the text is selected so typing replaces it.
        if (_plan.SinglePane && _s.Open != null)
        {
            _store.CloseMessage();
        }
        MailUx.Focus(_search);
        _search.SelectAll();
    }

    private void UpdateSearchChrome()
    {
        // The hint shows only while the box is empty. The clear button shows while there is text
        // or an active search, so a search can still be cleared after its text is erased.
        _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _searchClear.Visibility = _search.Text.Length > 0 || _s.SearchActive ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderList(MailState s, bool force)
    {
        Mailbox? mailbox = s.Mailbox;
        _listTitle.Text = MailTexts.ViewName(s.View, mailbox);
        _listSubtitle.Text = mailbox?.Address ?? "";
        _listSubtitle.Visibility = _plan.Nav == MailNavMode.Picker || mailbox == null
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Skipped while the field has keyboard focus, so a state update never overwrites text
        // being typed.
        if (!_search.IsKeyboardFocused && _search.Text != s.SearchText)
        {
            _search.Text = s.SearchText;
        }
        UpdateSearchChrome();
        // The compose button shows only in picker navigation, when some mailbox can compose and no
        // compose is open.
        _listCompose.Visibility = _plan.Nav == MailNavMode.Picker && CanComposeAnywhere() && _compose == null
            ? Visibility.Visible
            : Visibility.Collapsed;
        RenderPickers(s);
        RenderFilters(s);
        RenderBanners(s);

        // The skeleton shows when nothing has loaded, there are no mailboxes, and mailboxes are
        // loading or the store has not started.
        if (!s.Loaded && !s.HasMailboxes && (s.LoadingMailboxes || !s.Started))
        {
            _listBody.Content = Loading();
            return;
        }

        // Once loaded with no mailboxes, a centred message replaces the list and no rows are
        // built.
        if (s.Loaded && !s.HasMailboxes)
        {
            TextBlock empty = MailUx.Muted(MailStrings.ListNoMailboxes, center: true);
            empty.TextAlignment = TextAlignment.Center;
            empty.Margin = new(24);
            empty.VerticalAlignment = VerticalAlignment.Center;
            _listBody.Content = MailUx.Group("mail-no-mailboxes", empty, MailStrings.ListNoMailboxes);
            return;
        }

        // Rows are synced before the empty check, so the list holds current rows even while an
        // empty message covers it.
        var rows = BuildRows(s);
        SyncRows(rows);
        _listFooter.Children.Clear();
        // The footer shows a spinner while more items load. Otherwise it shows a load-more button
        // only when a next cursor exists and neither the drafts view nor a search is active.
        if (s.LoadingMore)
        {
            _listFooter.Children.Add(new Spinner { Width = 20, Height = 20 });
        }
        else if (!string.IsNullOrEmpty(s.NextCursor) && !s.View.IsDrafts && !s.SearchActive)
        {
            _listFooter.Children.Add(MailUx.Button(MailStrings.WinLoadMore, "mail-load-more", () => _ = _store.LoadMoreAsync()));
        }

        // The empty message needs both no rows and no local drafts, and a list that is still
        // loading shows the skeleton instead.
        if (rows.Count == 0 && s.LocalDrafts.Count == 0)
        {
            if (s.ListLoading)
            {
                _listBody.Content = Loading();
                return;
            }
            TextBlock empty = MailUx.Muted(MailTexts.EmptyText(s), center: true);
            empty.TextAlignment = TextAlignment.Center;
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new(24, 48, 24, 24);
            _listBody.Content = MailUx.Group("mail-empty", empty, empty.Text);
            return;
        }

        // The holder is assigned only when it is not already the content, so the list is not
        // re-set on every render.
        if (!ReferenceEquals(_listBody.Content, _listHolder))
        {
            _listBody.Content = _listHolder;
        }

        // The bulk bar is rendered only on this path, where the list itself is shown.
        RenderBulkBar(s);
    }

    /// <summary>
    /// Built on first use and cached, so RenderList's reference check always compares against the
    /// same instance.
    /// </summary>
    private DockPanel _listHolder
    {
        get
        {
            if (_listHolderCache is {} cached)
            {
                return cached;
            }

            DockPanel holder = new()
            {
                LastChildFill = true,
            };
            // The footer docks at the bottom and is added before the list, because LastChildFill
            // makes the last child, the list, fill the remaining space.
            DockPanel.SetDock(_listFooter, Dock.Bottom);
            holder.Children.Add(_listFooter);
            holder.Children.Add(_list);
            _listHolderCache = holder;
            return holder;
        }
    }

    private static UIElement Loading()
    {
        StackPanel stack = new()
        {
            Margin = new(12, 8, 12, 8),
        };
        // Six rounded bars, each 52 high at 60 percent opacity, stand in for rows while loading.
        for (var i = 0; i < 6; i++)
        {
            Border bar = new()
            {
                Height = 52,
                CornerRadius = new(6),
                Margin = new(0, 0, 0, 8),
                Opacity = 0.6,
            };
            bar.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            stack.Children.Add(bar);
        }
        return MailUx.Group("mail-loading", stack, MailStrings.CommonLoading);
    }

    private void RenderPickers(MailState s)
    {
        // In picker navigation the picker row goes in at index 1, below the title bar and above
        // the search row; otherwise it is removed. The Contains checks keep it from being added
        // twice.
        if (_plan.Nav == MailNavMode.Picker)
        {
            if (!_listTop.Children.Contains(_pickerRow))
            {
                _listTop.Children.Insert(1, _pickerRow);
            }
        }
        else if (_listTop.Children.Contains(_pickerRow))
        {
            _listTop.Children.Remove(_pickerRow);
        }
    }

    private StackPanel _pickerRow
    {
        get
        {
            // Built once around the mailbox picker and then reused.
            if (_pickerRowCache is {} cached)
            {
                return cached;
            }

            StackPanel row = new()
            {
                Margin = new(6, 0, 6, 0),
            };
            row.Children.Add(_boxPicker);
            _pickerRowCache = row;
            return row;
        }
    }

    private void RenderFilters(MailState s)
    {
        // The chips are rebuilt on every render, with the view picker first in picker navigation;
        // the drafts view gets no filter chips.
        _filters.Children.Clear();
        if (_plan.Nav == MailNavMode.Picker)
        {
            _filters.Children.Add(_viewPicker);
        }
        if (s.View.IsDrafts)
        {
            return;
        }

        // Each chip flips one flag on a copy of the filter captured at render time and reruns the
        // search with the box's current text.
        _filters.Children.Add(MailUx.Chip(MailStrings.ListFilterUnread, s.Filter.Unread, "mail-filter-unread",
            () => _ = _store.SearchAsync(_search.Text, s.Filter with { Unread = !s.Filter.Unread })));
        _filters.Children.Add(MailUx.Chip(MailStrings.ListFilterAttachments, s.Filter.Attachments, "mail-filter-attachments",
            () => _ = _store.SearchAsync(_search.Text, s.Filter with { Attachments = !s.Filter.Attachments })));
        _filters.Children.Add(MailUx.Chip(MailStrings.ListFilterFlagged, s.Filter.Flagged, "mail-filter-flagged",
            () => _ = _store.SearchAsync(_search.Text, s.Filter with { Flagged = !s.Filter.Flagged })));
    }
}
