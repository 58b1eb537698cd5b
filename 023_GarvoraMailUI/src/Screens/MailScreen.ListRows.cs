/*
 * Drives the list side of the mail screen. From each MailState it builds the banners above the
 * list, the row models and the bulk-action bar, and it turns list selection, scrolling and
 * keyboard steps into store calls. BuildRows makes fresh row models, and SyncRows patches them
 * into the bound collection; the _syncing flag tells OnListSelection to ignore the selection
 * changes SyncRows makes itself. The user's selection lives in _sel, and _userClick decides
 * whether a selection change opens a message. Bulk and delete actions copy the chosen ids, clear
 * the selection, then call the store for one id at a time.
 */
using System.Collections.ObjectModel;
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
using Garvora.UI.Theme;

namespace Garvora.Mail.UI.Screens;

/// <summary>The Mail page. Wires the store's updates into controls, and its logic into actions. It
/// holds no mail state of its own; only compose UI state, which is not mail state.</summary>
public sealed partial class MailScreen : UserControl
{
    /// <summary>
    /// Rebuilds the whole strip on each call. Offline and error banners never show together, and
    /// offline takes precedence; local drafts are added to the same strip as clickable rows.
    /// </summary>
    void RenderBanners(MailState s)
    {
        _banners.Children.Clear();
        if (s.Offline)
        {
            // When no cache time is known, the offline text has no time in it.
            var when = s.CachedAt.HasValue ? MailStrings.ListOffline(Dates.Time(s.CachedAt.Value)) : MailStrings.ListOfflineNoTime;
            _banners.Children.Add(new StateBanner { Kind = StateBannerKind.Info, Text = when, Margin = new Thickness(8, 6, 8, 0) }.TestId("mail-offline"));
        }
        else if (s.Error.Length > 0)
        {
            // The error text goes through MailTexts.Text, and the banner's command retries by
            // refreshing everything.
            _banners.Children.Add(new StateBanner { Kind = StateBannerKind.Error, Text = MailTexts.Text(s.Error), Margin = new Thickness(8, 6, 8, 0), Command = new RelayCommand(() => _ = RefreshAllAsync()) }.TestId("mail-error"));
        }

        // The index-capped note is hidden while a search runs, because search banners take its
        // place.
        if (s.IndexCapped && !s.SearchActive)
            _banners.Children.Add(new StateBanner { Kind = StateBannerKind.Info, Text = MailStrings.ListIndexCapped, Margin = new Thickness(8, 6, 8, 0) }.TestId("mail-index-capped"));
        if (s.SearchActive && s.SearchLocalOnly) _banners.Children.Add(Pad(MailUx.Caption(MailStrings.ListSearchLocal, muted: true)));
        if (s.SearchActive && !s.SearchComplete)
        {
            var more = new DockPanel { Margin = new Thickness(10, 6, 10, 0) };
            // The search text is read from the box at click time, but the filter is the one
            // captured from this state.
            var moreButton = MailUx.Button(MailStrings.ListSearchMore, "mail-search-more", () => _ = _store.SearchAsync(_search.Text, s.Filter));
            DockPanel.SetDock(moreButton, Dock.Right);
            more.Children.Add(moreButton);
            // With no ScannedTo the caption is empty, so the button still docks right with nothing
            // beside it.
            more.Children.Add(MailUx.Caption(s.ScannedTo is { } scanned ? MailStrings.ListSearchedUpTo(Dates.Full(scanned)) : "", muted: true));
            _banners.Children.Add(more);
        }

        foreach (var draft in s.LocalDrafts)
        {
            // A subject of only whitespace shows the no-subject text; otherwise the subject is
            // shown untrimmed.
            var subject = draft.Input.Subject.Trim().Length > 0 ? draft.Input.Subject : MailStrings.ListNoSubject;
            var row = new Button
            {
                Content = new StackPanel { Children = { MailUx.Text(subject, "Garvora.Text.Body", bold: true), MailUx.Caption(MailStrings.ListLocalDraft) } },
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(8, 6, 8, 0),
                MinHeight = 40,
            }.TestId("mail-local-draft-" + draft.LocalId).A11yName(subject + ", " + MailStrings.ListLocalDraft);
            var draftId = draft;
            // The mailbox is looked up in the current _s when clicked, not in s, and is null when
            // no mailbox id matches.
            row.Click += (_, _) => OpenCompose(MailCompose.FromLocalDraft(draftId, _s.Mailboxes.FirstOrDefault(box => box.MailboxId == draftId.Input.MailboxId)));
            _banners.Children.Add(row);
        }
    }

    /// <summary>
    /// Overwrites any margin the element already had and returns the same element.
    /// </summary>
    static UIElement Pad(FrameworkElement e)
    {
        e.Margin = new Thickness(10, 4, 10, 0);
        return e;
    }

    List<MailRowModel> BuildRows(MailState s)
    {
        var dates = Dates;
        // In drafts views the dictionary is rebuilt as a side effect, because OpenRow uses it to
        // map a row id back to its draft.
        if (s.View.IsDrafts)
        {
            // The first copy wins when the server returns duplicates.
            _draftsById = s.Drafts.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // The Scheduled view shows only drafts with status "scheduled"; any other drafts view
            // shows every other draft.
            return s.Drafts
                .Where(d => s.View.Kind == MailViewKind.Scheduled ? d.Status == "scheduled" : d.Status != "scheduled")
                .Select(d => MailRowModel.ForDraft(d, dates)).ToList();
        }
        return s.Messages.Select(m => MailRowModel.For(m, s.View, dates)).ToList();
    }

    /// <summary>Update the ObservableCollection in place, on the UI thread.
    /// Values only change (a row becoming read), so the list is not rebuilt wholesale: that would
    /// mean a full container regeneration on every store update.</summary>
    void SyncRows(List<MailRowModel> rows)
    {
        _syncing = true;
        try
        {
            // Same shape means the same ids in the same order. Marking one row read keeps the
            // shape and replaces just that index; a new message at the top changes it and forces a
            // clear and refill.
            var sameShape = rows.Count == _rows.Count && rows.Select(r => r.Id).SequenceEqual(_rows.Select(r => r.Id));
            if (sameShape)
            {
                for (var i = 0; i < rows.Count; i++)
                    if (rows[i] != _rows[i]) _rows[i] = rows[i];
            }
            else
            {
                _rows.Clear();
                foreach (var r in rows) _rows.Add(r);
            }

            var ids = rows.Select(r => r.Id).ToList();
            // Ids no longer in the list are dropped from the user's selection.
            _sel = _sel.Prune(ids);

            // Selection tracks the open message when the selection has nothing else in it.
            IReadOnlyList<string> want = _sel.Count > 0 ? _sel.Ids
                : _s.Open?.MessageId is { } openId && ids.Contains(openId) ? new[] { openId }
                : Array.Empty<string>();
            // This runs while _syncing is set, so the handler does not take these changes for user
            // actions.
            _list.SelectedItems.Clear();
            foreach (var r in _rows.Where(r => want.Contains(r.Id))) _list.SelectedItems.Add(r);
        }
        finally { _syncing = false; }
    }

    void OnListSelection(object sender, SelectionChangedEventArgs e)
    {
        // Changes made by SyncRows or ClearSelection are ignored here.
        if (_syncing) return;

        // The rows that are still here, in list order. Keep only these.
        var order = _rows.Select(r => r.Id).ToList();
        var chosen = _list.SelectedItems.OfType<MailRowModel>().Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // Ids are stored in list order, not click order. The anchor is the last row just added, or
        // the previous anchor when the change only removed rows.
        _sel = chosen.Count == 0 ? MailSelection.Empty : new MailSelection
        {
            Ids = order.Where(chosen.Contains).ToList(),
            Anchor = e.AddedItems.OfType<MailRowModel>().LastOrDefault()?.Id ?? _sel.Anchor,
        };
        RenderBulkBar(_s);

        // The flag is cleared on every handled change, so one click opens at most one message.
        var fromUser = _userClick;
        _userClick = false;
        if (!fromUser || _sel.Count != 1 || Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            return;     // keyboard navigation and ctrl/shift selection never open a message
        // Selecting the row that is already open does not reload it.
        if (_list.SelectedItem is MailRowModel row && row.Id != _s.Open?.MessageId)
            OpenRow(row);
    }

    /// <summary>
    /// Walks up from an element to its enclosing ListBoxItem. Elements that are not Visuals, such
    /// as text runs, have no visual parent, so for them the walk follows the logical tree.
    /// </summary>
    static ListBoxItem? ItemUnder(DependencyObject? d)
    {
        for (DependencyObject? o = d; o is not null; o = o is Visual ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            if (o is ListBoxItem item) return item;
        return null;
    }

    void OnListScroll(object sender, ScrollChangedEventArgs e)
    {
        // Near the bottom of the loaded page: pull the next one. LoadMore dedupes, so over-calling is safe.
        if (e.VerticalChange <= 0 || e.ExtentHeight <= 0) return;
        // Fires within 200 units of the bottom. With an extent of 5000 and a viewport of 600, it
        // fires once the offset reaches 4200.
        if (e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 200) return;
        // No cursor means no further page; drafts and search results are not paged here.
        if (_s.LoadingMore || string.IsNullOrEmpty(_s.NextCursor) || _s.View.IsDrafts || _s.SearchActive) return;
        _ = _store.LoadMoreAsync();
    }

    void ClearSelection()
    {
        _sel = MailSelection.Empty;
        // The flag is set around the clear so the selection handler does not rebuild _sel.
        _syncing = true;
        _list.SelectedItems.Clear();
        _syncing = false;
        RenderBulkBar(_s);
    }

    /// <summary>One step down the list (+1) or up (-1). Reading view: moves the opened message through
    /// the loaded list. List view: moves the highlight, and opens it unless the layout is single-pane.
    /// False at either end.</summary>
    bool Step(int delta)
    {
        // Reading view: the store picks the neighbour of the open message in the loaded list.
        if (_s.Open is { } && !_s.View.IsDrafts)
        {
            var to = _store.Neighbour(delta);
            if (to is null) return false;
            // The selection is emptied so that SyncRows makes it follow the newly opened message.
            ClearSelection();
            _ = _store.OpenMessageAsync(to);
            return true;
        }
        if (_rows.Count == 0) return false;
        var at = _list.SelectedIndex;
        // With nothing highlighted the first row is chosen, whatever the delta. Clamping keeps the
        // index in range: at the last row, +1 selects it again.
        var next = Math.Clamp(at < 0 ? 0 : at + delta, 0, _rows.Count - 1);
        _list.SelectedIndex = next;
        _list.ScrollIntoView(_rows[next]);
        // The row is opened here directly because OnListSelection opens a message only when
        // _userClick is set.
        if (!_plan.SinglePane) OpenRow(_rows[next]);
        return true;
    }

    void OpenRow(MailRowModel row)
    {
        // Drafts open in compose through _draftsById; a row id missing from it opens nothing.
        if (_s.View.IsDrafts)
        {
            if (_draftsById.TryGetValue(row.Id, out var d))
                OpenCompose(MailCompose.FromServerDraft(d, _s.Mailboxes.FirstOrDefault(b => b.MailboxId == d.MailboxId)));
            return;
        }

        // In split layout an open compose is saved and closed before another message opens; the
        // close is not awaited.
        if (_compose is not null && !_plan.SinglePane) CloseComposeAsync(save: true);
        // Permission to load images does not carry over to the next message.
        _imagesAllowedFor = null;
        _ = _store.OpenMessageAsync(row.Id);
    }

    // ---- Selection bulk actions -----------------------------------------------------------

    void RenderBulkBar(MailState s)
    {
        // The bar appears only for a multi selection outside drafts views.
        if (!_sel.IsMulti || s.View.IsDrafts) { _bulkBar.Visibility = Visibility.Collapsed; return; }
        var abilities = s.Abilities;
        var content = new WrapPanel();
        content.Children.Add(new TextBlock { Text = MailStrings.WinSelected(_sel.Count), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0), FontWeight = FontWeights.SemiBold });

        // Trash is offered outside the Trash view and Restore inside it; both depend on CanTrash.
        if (abilities.CanTrash && s.View.Kind != MailViewKind.Trash)
            content.Children.Add(MailUx.IconButton(MailUx.GlyphTrash, MailStrings.MsgTrash, "mail-bulk-trash", () => _ = BulkAsync(id => _store.TrashAsync(id))));
        if (abilities.CanTrash && s.View.Kind == MailViewKind.Trash)
            content.Children.Add(MailUx.IconButton(MailUx.GlyphRestore, MailStrings.MsgRestore, "mail-bulk-restore", () => _ = BulkAsync(id => _store.RestoreAsync(id))));
        if (abilities.CanOrganize)
        {
            content.Children.Add(MailUx.IconButton(MailUx.GlyphCheck, MailStrings.MsgMarkRead, "mail-bulk-read", () => _ = BulkAsync(id => _store.SetUnreadAsync(id, false))));
            // Mark-unread appears only when the feature set reports "unread".
            if (_store.Features.IsSupported("unread"))
                content.Children.Add(MailUx.IconButton(MailUx.GlyphUnread, MailStrings.MsgMarkUnread, "mail-bulk-unread", () => _ = BulkAsync(id => _store.SetUnreadAsync(id, true))));
            content.Children.Add(MailUx.IconButton(MailUx.GlyphStar, MailStrings.MsgFlag, "mail-bulk-star", () => _ = BulkAsync(id => _store.ToggleTagAsync(id, "important"))));
            if (s.Mailbox is { Folders.Count: > 0 } box && !s.View.IsDrafts)
            {
                Button? move = null;
                // The variable is declared first so the lambda can pass the button itself as the
                // menu's anchor; the ids are copied when it is clicked.
                move = MailUx.IconButton(MailUx.GlyphMove, MailStrings.MsgMove, "mail-bulk-move", () => OpenMoveMenu(move!, [.. _sel.Ids], box));
                content.Children.Add(move);
            }
        }

        content.Children.Add(MailUx.IconButton(MailUx.GlyphClose, MailStrings.WinClearSelection, "mail-bulk-clear", ClearSelection));
        _bulkBar.Child = MailUx.Group("mail-bulk-actions", content, MailStrings.WinSelected(_sel.Count));
        _bulkBar.Visibility = Visibility.Visible;
    }

    /// <summary>Run an action over every selected message, in sequence. Stops at the first failure
    /// (the store has already put its error in place).</summary>
    async Task BulkAsync(Func<string, Task<bool>> action)
    {
        // Copied first, because ClearSelection resets _sel.
        var ids = _sel.Ids.ToList();
        ClearSelection();
        foreach (var id in ids)
            if (!await action(id)) break;
    }

    async Task DeleteSelectedAsync()
    {
        var s = _s;
        // The single-message branch: the open message, or a single-chosen highlighted row when keyboard navigation never opened one.
        var ids = _sel.IsMulti ? _sel.Ids.ToList()
            : s.Open?.MessageId is { } openid ? [openid]
            : _list.SelectedItem is MailRowModel hl ? [hl.Id]
            : new List<string>();
        // Nothing happens in drafts views or with no target.
        if (ids.Count == 0 || s.View.IsDrafts) return;

        if (s.View.Kind == MailViewKind.Trash)
        {
            // Permanent deletion needs CanPurge and a confirmation. Each id is deleted in turn
            // without stopping on failure, and the toast shows afterwards either way.
            if (!s.Abilities.CanPurge) return;
            if (!await ConfirmAsync(MailStrings.MsgDeleteForever, MailStrings.MsgDeleteForeverConfirm, MailStrings.MsgDeleteForever, "mail-message-delete-forever-confirm"))
                return;
            ClearSelection();
            foreach (var id in ids) await _store.DeleteForeverAsync(id);
            ShowToast(MailStrings.NoticeDeletedForever);
            return;
        }

        if (!s.Abilities.CanTrash) return;
        ClearSelection();
        // Each message's metadata is captured before trashing, so undo can pass it to RestoreAsync
        // after the row has left s.Messages. Known is null for ids not in the loaded list.
        var tagged = ids.Select(id => (Id: id, Known: s.Messages.FirstOrDefault(m => m.MessageId == id))).ToList();
        var done = new List<(string Id, MailMessageMeta? Known)>();
        foreach (var item in tagged)
            if (await _store.TrashAsync(item.Id)) done.Add(item);

        if (done.Count == 0) return;                        // every one of them failed; the store has the error
        MailUx.Focus(_list);                                 // the row that was open is gone; put the caret back in the list
        ShowToast(MailStrings.NoticeMovedToTrash, MailStrings.CommonUndo, () =>
        {
            // Undo restores only the messages whose trash call succeeded.
            foreach (var item in done) _ = _store.RestoreAsync(item.Id, item.Known);
            MailUx.Focus(_list);
        }, actionId: "mail-undo");
    }
}
