/*
 * Builds the mail screen's message handling: the context menu for list rows, the reading pane's
 * action bar, header, notices, attachment chips and body, and the handlers those menus and buttons
 * call on `_store`. RenderMessage drives the pane. It skips the work when the open message is the
 * same object as last time, unless forced, and otherwise renders actions, header, banners,
 * attachments and body in that order. Several fields are shared between these methods: `_sel` is
 * the selection the row menu acts on, `_imagesAllowedFor` is the one message whose remote images
 * were allowed, `_shownKey` guards against reloading the body, and `_downloaded` caches attachment
 * files for the open message. BuildMessage lays out the pane and sends body link clicks to OnLink.
 */
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Garvora.Mail.UI.Screens;

public sealed partial class MailScreen : UserControl
{
    /// <summary>
    /// Rebuilds the list's one shared context menu each time it opens, for the row under the
    /// pointer. Setting `Handled` cancels the opening, which happens here when no row is under the
    /// pointer.
    /// </summary>
    private void OnRowMenu(object? sender, ContextMenuEventArgs e)
    {
        if (ItemUnder(e.OriginalSource as DependencyObject)?.DataContext is not MailRowModel row)
        {
            e.Handled = true;
            return;
        }
        // A right-click outside the current selection replaces the selection with that row alone.
        // `_syncing` is true only while SelectedItems is changed here, and `_sel` is then set to
        // the single row directly.
        if (!_sel.Contains(row.Id))
        {
            _syncing = true;
            _list.SelectedItems.Clear();
            _list.SelectedItems.Add(row);
            _syncing = false;
            _sel = MailSelection.Single(row.Id);
        }

        // The menu is cleared first so that no items from the previous row remain.
        var menu = _list.ContextMenu!;
        menu.Items.Clear();
        menu.TestId("mail-list-row-menu");
        var s = _s;
        var abilities = s.Abilities;
        // Drafts get their own short menu and return here, which skips every message action below
        // and the empty-menu check at the end.
        if (s.View.IsDrafts)
        {
            if (_draftsById.TryGetValue(row.Id, out var d))
            {
                menu.Items.Add(MailUx.MenuItem(MailStrings.AttOpen, "mail-draft-" + d.Id, () => OpenRow(row)));
                // A scheduled draft offers unscheduling; any other draft offers discarding.
                if (d.Status == "scheduled")
                {
                    menu.Items.Add(MailUx.MenuItem(MailStrings.ListUnschedule, "mail-unschedule-" + d.Id, () => _store.UnscheduleAsync(d.Id)));
                }
                else
                {
                    menu.Items.Add(MailUx.MenuItem(MailStrings.ComposeDiscard, "mail-draft-delete", () => _store.DeleteDraftAsync(d.Id)));
                }
            }
            return;
        }
        // Actions apply to the whole selection when several rows are selected. For example, with
        // three rows selected and one of them right-clicked, the selection is kept and `ids` holds
        // all three.
        var ids = _sel.IsMulti ? _sel.Ids.ToList() : new List<string> { row.Id };
        if (!_sel.IsMulti)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.AttOpen, "mail-row-open", () => OpenRow(row), accelerator: "Enter"));
        }
        // Reply and reply-all are offered only for a single row and never in Trash.
        if (!_sel.IsMulti && abilities.CanReply && s.View.Kind != MailViewKind.Trash)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.MsgReply, "mail-row-reply", () => OpenThenComposeAsync(row.Id, MailComposeMode.Reply), accelerator: "R"));
            menu.Items.Add(MailUx.MenuItem(MailStrings.MsgReplyAll, "mail-row-reply-all", () => OpenThenComposeAsync(row.Id, MailComposeMode.ReplyAll), accelerator: "A"));
        }
        if (!_sel.IsMulti && abilities.CanCompose && s.View.Kind != MailViewKind.Trash)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.MsgForward, "mail-row-forward", () => OpenThenComposeAsync(row.Id, MailComposeMode.Forward), accelerator: "F"));
        }
        if (abilities.CanOrganize && s.View.Kind != MailViewKind.Trash)
        {
            menu.Items.Add(new Separator());
            // Mark read appears when the row is unread, or always when the store lacks the
            // "unread" feature. Mark unread appears only for a read row when the feature is
            // supported. So a read row with the feature unsupported still shows Mark read.
            if (row.Unread || !_store.Features.IsSupported("unread"))
            {
                menu.Items.Add(MailUx.MenuItem(MailStrings.MsgMarkRead, "mail-row-read", () => Each(ids, id => _store.SetUnreadAsync(id, false))));
            }

            if (!row.Unread && _store.Features.IsSupported("unread"))
            {
                menu.Items.Add(MailUx.MenuItem(MailStrings.MsgMarkUnread, "mail-row-unread", () => Each(ids, id => _store.SetUnreadAsync(id, true)), accelerator: "Shift+U"));
            }

            // The label follows the clicked row only, while each id toggles its own "important"
            // tag, so a mixed selection flips each message separately.
            menu.Items.Add(MailUx.MenuItem(
                row.Starred ? MailStrings.MsgUnflag : MailStrings.MsgFlag, "mail-row-star", () => Each(ids, id => _store.ToggleTagAsync(id, "important"))));
            // Snooze and Move appear only in Inbox or Folder views, and only once a mailbox is
            // loaded.
            if (s.View.Kind is MailViewKind.Inbox or MailViewKind.Folder)
            {
                if (s.Mailbox is { } box)
                {
                    var snooze = new MenuItem
                    {
                        Header = MailStrings.MsgSnooze
                    };
                    snooze.TestId("mail-row-snooze");
                    // Each snooze option comes with its target time. The test id uses the
                    // lowercased option name, for example "mail-row-snooze-latertoday".
                    foreach (var (opt, at) in Dates.SnoozeOptions())
                    {
                        snooze.Items.Add(MailUx.MenuItem(SnoozeName(opt), "mail-row-snooze-" + opt.ToString().ToLowerInvariant(), () => SnoozeAsync(ids, at)));
                    }

                    menu.Items.Add(snooze);

                    // Move appears only when the mailbox has folders. Inside a folder view its
                    // first entry moves back to the inbox, which is passed as an empty folder id.
                    if (box.Folders.Count > 0)
                    {
                        var move = new MenuItem
                        {
                            Header = MailStrings.MsgMove
                        };
                        move.TestId("mail-row-move");
                        if (s.View.Kind == MailViewKind.Folder)
                        {
                            move.Items.Add(MailUx.MenuItem(MailStrings.MsgMoveToInbox, "mail-row-move-inbox", () => MoveAsync(ids, string.Empty)));
                        }

                        foreach (var f in box.Folders)
                        {
                            move.Items.Add(MailUx.MenuItem(f.Name, "mail-row-move-" + f.Id, () => MoveAsync(ids, f.Id)));
                        }

                        menu.Items.Add(move);
                    }
                }
            }
        }
        // In Trash the item restores each id. Elsewhere it trashes through DeleteSelectedAsync,
        // which is called without `ids`.
        if (abilities.CanTrash)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(s.View.Kind == MailViewKind.Trash
                ? MailUx.MenuItem(MailStrings.MsgRestore, "mail-row-restore", () => Each(ids, id => _store.RestoreAsync(id)))
                : MailUx.MenuItem(MailStrings.MsgTrash, "mail-row-trash", () => DeleteSelectedAsync(), accelerator: "Delete"));
        }
        if (s.View.Kind == MailViewKind.Trash && abilities.CanPurge)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.MsgDeleteForever, "mail-row-delete-forever", () => DeleteSelectedAsync(), accelerator: "Delete"));
        }

        // An empty menu is cancelled rather than shown as a blank popup.
        if (menu.Items.Count == 0)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs the action on each id in turn and stops at the first one that returns false. For ids
    /// [a, b, c], a failure on b means c is never attempted. An empty list does nothing.
    /// </summary>
    private static async Task Each(IReadOnlyList<string> ids, Func<string, Task<bool>> action)
    {
        foreach (var id in ids)
        {
            if (!await action(id))
            {
                break;
            }
        }
    }

    /// <summary>Snooze the selection, then drop the now-moved rows from view.</summary>
    private async Task SnoozeAsync(IReadOnlyList<string> ids, DateTimeOffset at)
    {
        // The selection is cleared before the store calls. Unlike Each, this loop goes on past
        // failures and counts successes, and the toast shows only if at least one id was snoozed.
        ClearSelection();
        var ok = 0;
        foreach (var id in ids)
        {
            if (await _store.SnoozeAsync(id, at))
            {
                ok++;
            }
        }
        if (ok > 0)
        {
            ShowToast(MailStrings.NoticeSnoozed);
        }
    }

    /// <summary>
    /// Same pattern as SnoozeAsync. An empty `folderId` is what the callers pass for "move to
    /// inbox".
    /// </summary>
    private async Task MoveAsync(IReadOnlyList<string> ids, string folderId)
    {
        ClearSelection();
        var ok = 0;
        foreach (var id in ids)
        {
            if (await _store.MoveToFolderAsync(id, folderId))
            {
                ok++;
            }
        }
        if (ok > 0)
        {
            ShowToast(MailStrings.NoticeMoved);
        }
    }

    /// <summary>Folder menu anchored to a reading-pane button (narrow phones have no rows to anchor to).</summary>
    private void OpenMoveMenu(FrameworkElement anchor, IReadOnlyList<string> ids, Mailbox box)
    {
        // A new menu is built on each call and shown by setting IsOpen. The folder entries match
        // the row menu's Move submenu.
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        if (_s.View.Kind == MailViewKind.Folder)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.MsgMoveToInbox, "mail-message-move-inbox", () => MoveAsync(ids, string.Empty)));
        }

        foreach (var f in box.Folders)
        {
            menu.Items.Add(MailUx.MenuItem(f.Name, "mail-message-move-" + f.Id, () => MoveAsync(ids, f.Id)));
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Any option other than LaterToday or Tomorrow is labelled as next week.
    /// </summary>
    internal static string SnoozeName(MailSnoozeOption o) => o switch
    {
        MailSnoozeOption.LaterToday => MailStrings.MsgSnoozeLaterToday,
        MailSnoozeOption.Tomorrow => MailStrings.MsgSnoozeTomorrow,
        _ => MailStrings.MsgSnoozeNextWeek
    };

    /// <summary>Message-pane reply/forward: open the message first, then draft.</summary>
    private async Task OpenThenComposeAsync(string id, MailComposeMode mode)
    {
        // The message is opened only if a different one is open. Compose starts only if a message
        // body is present afterwards, so a failed open ends without a draft.
        if (_s.Open?.MessageId != id)
        {
            await _store.OpenMessageAsync(id);
        }
        if (_s.Open?.Message != null)
        {
            StartCompose(mode);
        }
    }

    /// <summary>
    /// Builds the pane's overflow menu fresh on each click, with entries depending on view,
    /// abilities, layout and host options.
    /// </summary>
    private void OpenMoreMenu(FrameworkElement anchor)
    {
        var s = _s;
        var abilities = s.Abilities;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        if (abilities.CanOrganize && s.View.Kind == MailViewKind.Inbox)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.ListReadAll, "mail-read-all", () => _store.ReadAllAsync()));
        }
        if (abilities.CanPurge && s.View.Kind == MailViewKind.Trash)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.ListEmptyTrashAction, "mail-empty-trash", () => EmptyTrashAsync()));
        }

        // The dense-rows toggle is hidden only when the layout is Compact and the list is under
        // 420 wide. Compact at 360 hides it; Compact at 420 shows it.
        if (_plan.Class != MailWidthClass.Compact || _plan.ListWidth >= 420)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.WinDenseRows, "mail-dense-rows", () => SetDense(!_prefs.Dense), _prefs.Dense));
        }
        menu.Items.Add(MailUx.MenuItem(MailStrings.WinShortcuts, "mail-shortcuts-open", ShowShortcuts, accelerator: "?"));
        // Open in browser is offered only when WebUrl yields an address.
        var web = WebUrl();
        if (web != null)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.CommonOpenInBrowser, "mail-open-web", () => OpenExternal(web!)));
        }

        // A settings callback supplied by the host takes precedence. Without one, the menu falls
        // back to the web settings page, and both entries share one test id.
        var settings = _opt.OpenSettings;
        if (settings != null)
        {
            menu.Items.Add(MailUx.MenuItem(MailStrings.ListNotifications, "mail-open-settings", settings));
        }
        else
        {
            var url = WebUrl(null, "settings");
            if (url != null)
            {
                menu.Items.Add(MailUx.MenuItem(MailStrings.CommonOpenInBrowser + " · " + MailStrings.CommonMail, "mail-open-settings", () => OpenExternal(url)));
            }
        }

        menu.IsOpen = true;
    }

    private async Task EmptyTrashAsync()
    {
        // Trash is emptied only after the reader confirms in the dialog.
        if (!await ConfirmAsync(MailStrings.ListEmptyTrashAction, MailStrings.ListEmptyTrashConfirm, MailStrings.ListEmptyTrashAction, "mail-empty-trash-confirm"))
        {
            return;
        }

        await _store.EmptyTrashAsync();
    }

    private void BuildMessage()
    {
        _messagePane.TestId("mail-message");
        // Anchored panes are stacked with Dock, the body last so it owns whatever room is left.
        DockPanel.SetDock(_msgActions, Dock.Top);
        DockPanel.SetDock(_msgHead, Dock.Top);
        DockPanel.SetDock(_msgBanners, Dock.Top);
        DockPanel.SetDock(_msgAttachments, Dock.Top);
        _messagePane.Children.Add(_msgActions);
        _messagePane.Children.Add(_msgHead);
        _messagePane.Children.Add(_msgBanners);
        _messagePane.Children.Add(_msgAttachments);
        var divider = MailUx.Divider();
        DockPanel.SetDock(divider, Dock.Top);
        _messagePane.Children.Add(divider);
        _messagePane.Children.Add(_msgBodyHost);

        // Links chosen inside the rendered body are routed to OnLink.
        _body.LinkRequested += OnLink;
        _msgBodyHost.Content = _body;
    }

    private void ApplyMessageMode()
    {
        // Forcing the render bypasses the same-object check in RenderMessage, so the whole pane is
        // rebuilt even when the open message is unchanged.
        RenderMessage(_s, force: true);
    }

    private void RenderMessage(MailState s, bool force)
    {
        var o = s.Open;
        // The check compares object identity, so a new MailOpenMessage instance re-renders even if
        // its contents are equal.
        if (!force && ReferenceEquals(o, _renderedOpen))
        {
            return;
        }

        _renderedOpen = o;
        if (o == null)
        {
            // Resetting `_shownKey` with the body means the next message opened never matches a
            // stale key.
            _shownKey = string.Empty;
            _body.Clear();
            return;
        }

        // "Show images once": the consent is for the message it was asked on, nothing else.
        if (_imagesAllowedFor != null && _imagesAllowedFor != o.MessageId)
        {
            _imagesAllowedFor = null;
        }

        // Actions come first and the body last. RenderBody starts an asynchronous load, while the
        // other steps fill their panels synchronously.
        RenderActions(s, o);
        RenderHeader(o);
        RenderMessageBanners(s, o);
        RenderAttachments(s, o);
        RenderBody(o);
    }

    private void RenderActions(MailState s, MailOpenMessage o)
    {
        _msgActions.Reset();
        // Text labels are added beside the icons only in the Wide layout with a list width above
        // zero.
        var comfortable = _plan.Class == MailWidthClass.Wide && _plan.ListWidth > 0;
        var abilities = s.Abilities;
        var hasOpen = o.Message != null!;
        // A message counts as trashed in the Trash view, or in any view when its metadata carries
        // a TrashedAt value.
        var inTrash = s.View.Kind == MailViewKind.Trash || !string.IsNullOrEmpty(o.Meta?.TrashedAt);
        if (_plan.SinglePane)
        {
            // The back button exists only in the single-pane layout, where closing the message
            // returns to the list.
            _msgActions.Add(MailUx.IconButton(MailUx.GlyphBack, MailStrings.CommonBack, "mail-message-back", () => _store.CloseMessage()));
        }
        if (hasOpen && abilities.CanReply && !inTrash)
        {
            _msgActions.Add(MailUx.IconButton(MailUx.GlyphReply, MailStrings.MsgReply, "mail-message-reply", () => StartCompose(MailComposeMode.Reply), comfortable ? MailStrings.MsgReply : null), priority: 0);
            _msgActions.Add(MailUx.IconButton(MailUx.GlyphReplyAll, MailStrings.MsgReplyAll, "mail-message-reply-all", () => StartCompose(MailComposeMode.ReplyAll), comfortable ? MailStrings.MsgReplyAll : null), priority: 1);
        }
        if (hasOpen && abilities.CanCompose && !inTrash)
        {
            _msgActions.Add(MailUx.IconButton(MailUx.GlyphForward, MailStrings.MsgForward, "mail-message-forward", () => StartCompose(MailComposeMode.Forward), comfortable ? MailStrings.MsgForward : null), priority: 1);
        }
        if (abilities.CanTrash && !inTrash)
        {
            _msgActions.Add(MailUx.IconButton(MailUx.GlyphTrash, MailStrings.MsgTrash, "mail-message-trash", () => DeleteSelectedAsync()), priority: 0);
        }
        if (abilities.CanTrash && inTrash)
        {
            _msgActions.Add(MailUx.IconButton(MailUx.GlyphRestore, MailStrings.MsgRestore, "mail-message-restore", () => RestoreOpenAsync(o)), priority: 0);
        }
        if (abilities.CanPurge && inTrash)
        {
            _msgActions.Add(MailUx.IconButton(MailUx.GlyphTrash, MailStrings.MsgDeleteForever, "mail-message-delete-forever", () => DeleteSelectedAsync()), priority: 0);
        }
        if (abilities.CanOrganize && !inTrash && o.Meta is { } meta)
        {
            var starred = meta.Tags?.Contains("important") ?? false;
            var star = MailUx.IconButton(
                starred ? MailUx.GlyphStarFilled : MailUx.GlyphStar,
                starred ? MailStrings.MsgUnflag : MailStrings.MsgFlag, "mail-message-star", () => _store.ToggleTagAsync(o.MessageId, "important"));
            _msgActions.Add(star, priority: 2);
        }
        // The button is created with an empty action and its Click handler is attached afterwards,
        // because the menu must be anchored to the button itself.
        var more = MailUx.IconButton(MailUx.GlyphMore, MailStrings.CommonMore, "mail-message-more", () => { });
        more.Click += (_, _) => OpenMoreMenu(more);
        _msgActions.Add(more, priority: 0);
        var next = MailUx.IconButton(MailUx.GlyphDown, MailStrings.MsgNext, "mail-message-next", () => Step(1));
        var prev = MailUx.IconButton(MailUx.GlyphUp, MailStrings.MsgPrevious, "mail-message-prev", () => Step(-1));
        // Next and previous are disabled when the store reports no neighbouring message in that
        // direction.
        next.IsEnabled = _store.Neighbour(1) != null;
        prev.IsEnabled = _store.Neighbour(-1) != null;
        // These two are added straight to Children with the right-side and priority values set as
        // attached properties, not through Add.
        MailActionBar.SetRight(next, true);
        MailActionBar.SetRight(prev, true);
        MailActionBar.SetPriority(next, 3);
        MailActionBar.SetPriority(prev, 3);
        _msgActions.Children.Add(next);
        _msgActions.Children.Add(prev);
    }

    private async Task RestoreOpenAsync(MailOpenMessage o)
    {
        if (await _store.RestoreAsync(o.MessageId, o.Row))
        {
            ShowToast(MailStrings.NoticeRestored);
        }
    }

    /// <summary>Subject, sender and date; the details toggle spells out every recipient.</summary>
    private void RenderHeader(MailOpenMessage o)
    {
        // The header is rebuilt from scratch on each call, and is left empty when no metadata is
        // loaded.
        _msgHead.Children.Clear();
        if (o.Meta is not { } m) return;
        // A subject that is empty or only whitespace is shown as the no-subject text.
        var subject = MailUx.Text(m.Subject.Trim().Length > 0 ? m.Subject : MailStrings.ListNoSubject, "Garvora.Text.Title");
        subject.TextWrapping = TextWrapping.Wrap;
        _msgHead.Children.Add(subject.TestId("mail-message-subject"));
        var from = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var date = MailUx.Caption(Dates.Full(m.Date), muted: true);
        DockPanel.SetDock(date, Dock.Right);
        from.Children.Add(date);
        from.Children.Add(MailUx.Text(m.From ?? MailStrings.ListNoSender, bold: true));
        _msgHead.Children.Add(from);
        // When collapsed, each recipient is shown by display name when that is non-empty,
        // otherwise by address. When expanded, the raw To entries are listed along with Cc and
        // Delivered-To if present.
        var lines = new List<string>
        {
            _detailsOpen ? MailStrings.MsgTo + ": " + string.Join(", ", m.To)
                : MailStrings.MsgToShort(string.Join(", ", m.To.Select(t => MailAddresses.DisplayNameOf(t) is { Length: > 0 } n ? n : MailAddresses.AddressOf(t)))),
        };
        if (_detailsOpen && m.Cc is { Count: > 0 } cc) lines.Add(MailStrings.MsgCc + ": " + string.Join(", ", cc));
        if (_detailsOpen && m.DeliveredTo is { Length: > 0 } to) lines.Add(MailStrings.MsgDeliveredTo + ": " + to);
        // Only tags that TagName maps to a non-null name are shown.
        if ((m.Tags ?? []).Select(MailTexts.TagName).OfType<string>().ToList() is { Count: > 0 } tags) lines.Add(string.Join(" · ", tags));
        // Toggling the details re-renders only the header, not the rest of the pane.
        var details = MailUx.IconButton(_detailsOpen ? MailUx.GlyphUp : MailUx.GlyphDown, MailStrings.MsgDetails, "mail-message-details", () =>
        {
            _detailsOpen = !_detailsOpen;
            RenderHeader(o);
        });
        var recipients = new DockPanel();
        DockPanel.SetDock(details, Dock.Right);
        recipients.Children.Add(details);
        var text = MailUx.Caption(string.Join("\n", lines), muted: true);
        text.TextWrapping = TextWrapping.Wrap;
        recipients.Children.Add(text);
        _msgHead.Children.Add(recipients);
    }

    /// <summary>The reader's notices: loading, a load error with retry, and remote images held back
    /// until the reader allows them for this message.</summary>
    private void RenderMessageBanners(MailState s, MailOpenMessage o)
    {
        _msgBanners.Children.Clear();
        // The spinner shows only while loading and before any message body has arrived.
        if (o.Loading && o.Message is null)
            _msgBanners.Children.Add(new Spinner { Width = 20, Height = 20, Margin = new Thickness(16, 8, 16, 0), HorizontalAlignment = HorizontalAlignment.Left });
        // The error banner's retry reopens the same message in the same folder.
        if (o.Error.Length > 0)
            _msgBanners.Children.Add(new StateBanner { Kind = StateBannerKind.Error, Text = MailTexts.Text(o.Error), Margin = new Thickness(16, 6, 16, 0), Command = new RelayCommand(() => _ = _store.OpenMessageAsync(o.MessageId, o.Folder)) }.TestId("mail-message-error"));
        // The images notice appears only when the HTML has remote content and images were not
        // allowed for this message.
        if (o.Message is { } message && _imagesAllowedFor != o.MessageId && MailBodyDocument.HasRemoteContent(message.Html))
        {
            var row = new DockPanel { Margin = new Thickness(16, 6, 16, 0) };
            var show = MailUx.Button(MailStrings.MsgShowImages, "mail-message-show-images", () =>
            {
                // Recording consent and forcing a render changes the body key from "id|False" to
                // "id|True", so the body reloads with images.
                _imagesAllowedFor = o.MessageId;
                RenderMessage(_s, force: true);
            });
            DockPanel.SetDock(show, Dock.Right);
            row.Children.Add(show);
            row.Children.Add(MailUx.Caption(MailStrings.MsgImagesBlocked, muted: true));
            _msgBanners.Children.Add(row);
        }
    }

    /// <summary>The message's files as chips: a click downloads one, once per message, and opens it.</summary>
    private void RenderAttachments(MailState s, MailOpenMessage o)
    {
        _msgAttachments.Children.Clear();
        // Downloads belong to the message they came from.
        if (_downloaded.Keys.Any(k => !k.StartsWith(o.MessageId + "/", StringComparison.Ordinal))) _downloaded.Clear();
        if (o.Message is not { } m) return;
        // Attachments marked inline are left out of the chips. The chips stay visible but are
        // disabled without the CanAttachments ability.
        foreach (var a in m.Attachments.Where(a => a.Inline != true))
        {
            var chip = MailUx.IconButton(MailUx.GlyphAttach, MailStrings.AttOpen + " " + a.Name, "mail-attachment-" + a.Index,
                () => _ = OpenAttachmentAsync(o, a), a.Name + " · " + FormatSize(a.Size));
            chip.IsEnabled = s.Abilities.CanAttachments;
            chip.Margin = new Thickness(0, 0, 8, 6);
            _msgAttachments.Children.Add(chip);
        }
    }

    private async Task OpenAttachmentAsync(MailOpenMessage o, MailAttachment a)
    {
        // The cache key is the message id and attachment index, for example "m7/2".
        var key = o.MessageId + "/" + a.Index;
        try
        {
            if (!_downloaded.TryGetValue(key, out var path))
                _downloaded[key] = path = await _store.DownloadAttachmentAsync(o.MailboxId, o.Folder, o.MessageId, a);
            // Opening through the shell hands the file to its associated application.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { ShowToast(MailStrings.AttNoApp); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // IO errors show the download-failed text and other errors are mapped through their
            // code. Cancellation is not caught here.
            ShowToast(MailTexts.Text(ex is System.IO.IOException ? "download_failed" : MailErrors.CodeOf(ex)));
        }
    }

    /// <summary>Shows the body in the viewer. The same message with the same image choice is not
    /// loaded again.</summary>
    private void RenderBody(MailOpenMessage o)
    {
        var images = _imagesAllowedFor == o.MessageId;
        // The key combines message and image choice, for example "m1|False". It is empty when
        // there is no message body.
        var key = o.Message is null ? "" : o.MessageId + "|" + images;
        if (key == _shownKey) return;
        // The key is stored before the asynchronous load so that ShowBodyAsync can detect that a
        // newer message replaced it.
        _shownKey = key;
        if (o.Message is not { } m)
        {
            _body.Clear();
            return;
        }
        _ = ShowBodyAsync(o, m, images, key);
    }

    /// <summary>A body with cid: parts first gets the message's inline-image set, which maps them
    /// and types them; the parts themselves are fetched as the document asks for them.</summary>
    private async Task ShowBodyAsync(MailOpenMessage o, MailMessage m, bool images, string key)
    {
        MailInlineImages? inline = null;
        // The inline-image set is fetched only when the HTML mentions "cid:".
        if (m.Html?.Contains("cid:", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Offline, the message's own attachments still answer the cid: references.
            try { inline = await _store.InlineImagesAsync(o.MailboxId, o.Folder, o.MessageId); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            // Another message was opened meanwhile.
            if (key != _shownKey) return;
        }
        // A part's type comes from the inline set, then from the attachment with the same index,
        // and is otherwise an empty string.
        string TypeOf(int index) => inline?.Items.FirstOrDefault(i => i.Index == index)?.Mime
            ?? m.Attachments.FirstOrDefault(a => a.Index == index)?.Mime ?? "";
        // The viewer calls this resolver per index. It returns the fetched file with its type, or
        // null when the store returns nothing.
        await _body.ShowAsync(m, inline ?? new(), images, async index =>
            await _store.InlineImageAsync(o.MailboxId, o.Folder, o.MessageId, index) is { } file ? (file, TypeOf(index)) : null);
    }

    /// <summary>A link chosen in the body: an address starts a message, a web link or a number
    /// goes out (a call, or a link whose text names another place, after asking), the rest is refused.</summary>
    private async void OnLink(MailLink link)
    {
        // Compose links start a new message only when composing is allowed, and are otherwise
        // ignored.
        if (link.Kind == MailLinkKind.Compose)
        {
            if (CanComposeAnywhere()) StartCompose(MailComposeMode.New, link.Target);
            return;
        }
        if (link.Kind == MailLinkKind.Blocked)
        {
            ShowToast(MailStrings.MsgLinkBlocked);
            return;
        }
        // Phone calls, and links whose visible text differs from their target, need confirmation.
        // The dialog shows the number for a call or the host for a link, and any other link opens
        // directly.
        var call = link.Kind == MailLinkKind.Call;
        if ((call || link.TextMismatch) && !await ConfirmAsync(MailStrings.MsgLinkConfirmTitle,
                (call ? MailStrings.MsgPhoneConfirm : MailStrings.MsgLinkTextDiffers) + "\n" + (call ? link.Target : link.Host),
                call ? MailStrings.MsgCall : MailStrings.MsgLinkOpen, "mail-link-confirm"))
            return;
        OpenExternal(link.Href);
    }

    /// <summary>Flips unread on the selection, else on the open or highlighted message; the first
    /// message decides the direction.</summary>
    private async Task ToggleUnreadSelectedAsync()
    {
        // Chooses which messages to flip, in order of preference: the multi-selection, then the
        // open message, then the highlighted row.
        var s = _s;
        var ids = _sel.IsMulti ? _sel.Ids.ToList()
            : s.Open?.MessageId is { } openId ? [openId]
            : _list.SelectedItem is MailRowModel hl ? [hl.Id]
            : new List<string>();
        // Nothing happens in Drafts or when no message was found.
        if (ids.Count == 0 || s.View.IsDrafts) return;
        // The first id sets the direction: its list entry when present, otherwise the open
        // message's unread flag. If the first message is unread, every id is marked read.
        var unread = s.Messages.FirstOrDefault(m => m.MessageId == ids[0]) is { } first ? MailListOps.IsUnread(first) : s.Open?.Meta?.Unread == true;
        // Each stops at the first failed update, so later ids keep their state.
        await Each(ids, id => _store.SetUnreadAsync(id, !unread));
    }
}
