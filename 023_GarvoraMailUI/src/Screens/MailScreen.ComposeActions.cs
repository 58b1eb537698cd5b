/*
 * Runs the compose panel of the mail screen. The panel's state is one immutable compose record in
 * _compose. User edits go through Change, which applies a transition to that record and re-renders
 * the panel. The render methods only read the record. Attachments are checked as a batch,
 * committed, and then uploaded in the background, and each upload result is applied only if its
 * file key is still in the compose. Draft saving and sending take a snapshot, await the store, and
 * then merge the result into whatever _compose holds by then, doing nothing if it has become null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Strings;
using Garvora.UI;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Mail.UI.Screens;

public sealed partial class MailScreen : UserControl
{
    /// <summary>
    /// In New mode only active mailboxes are listed, and in other modes enabled ones. Each mailbox
    /// is followed by its active send-as aliases. An alias option keeps the owning MailboxId and
    /// puts its own id in SendAsId. Each mailbox option is added before its aliases, so a match on
    /// c.MailboxId picks the mailbox option itself. If nothing matches, the first option is
    /// selected.
    /// </summary>
    void FillFrom(MailComposeState c)
    {
        _cFrom.Items.Clear();
        var boxes = (c.Mode == MailComposeMode.New
            ? _s.Mailboxes.Where(b => b.IsActive)
            : _s.Mailboxes.Where(b => b.IsEnabled)).ToList();
        foreach (var b in boxes)
        {
            // A DisplayName of "Team" gives "Team <address>", and an empty DisplayName gives the
            // bare address.
            _cFrom.Items.Add(new FromOption(b.MailboxId, null, b.DisplayName.Length > 0 ? b.DisplayName + " <" + b.Address + ">" : b.Address));
            foreach (var al in b.SendAs.Where(a => a.IsActive))
                _cFrom.Items.Add(new FromOption(b.MailboxId, al.MailboxId, al.Address));
        }
        _cFrom.SelectedItem = _cFrom.Items.OfType<FromOption>().FirstOrDefault(f => f.MailboxId == c.MailboxId)
            ?? _cFrom.Items.OfType<FromOption>().FirstOrDefault();
        // The From row is shown only when there is more than one option to choose from.
        _cFromRow.Visibility = _cFrom.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnFromChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Nothing happens while _composeSyncing is set or no compose is open. The mailbox looked
        // up may be null, and it is passed on as it is.
        if (_composeSyncing || _compose is null || _cFrom.SelectedItem is not FromOption o) return;
        var box = _s.Mailboxes.FirstOrDefault(b => b.MailboxId == o.MailboxId);
        Change(c => MailCompose.ChangeFromAddress(c, box, o.SendAsId));
    }

    /// <summary>Applies the pure transition and re-renders the
    /// compose chrome.</summary>
    void Change(Func<MailComposeState, MailComposeState> change, UIElement? focus = null)
    {
        if (_compose is null) return;
        // Each edit re-renders the whole panel, and focus moves only after that re-render.
        _compose = MailCompose.Edit(_compose, change, DateTimeOffset.Now);
        RenderComposeChrome();
        if (focus is not null) MailUx.Focus(focus);
    }

    void RenderComposeChrome()
    {
        var c = _compose;
        if (c is null) return;
        // Reply and ReplyAll share one title, Forward has its own, and every other mode gets the
        // new-message title.
        _cTitle.Text = (c.Mode is MailComposeMode.Reply or MailComposeMode.ReplyAll) ? MailStrings.ComposeReplyTitle
            : c.Mode == MailComposeMode.Forward ? MailStrings.ComposeForwardTitle : MailStrings.ComposeNewMessage;
        // A reply-only compose locks To and Cc and shows its notice.
        _cTo.IsReadOnly = c.ReplyOnly;
        _cCc.IsReadOnly = c.ReplyOnly;
        _cReplyOnly.Text = MailStrings.ComposeReplyOnly;
        _cReplyOnly.Visibility = c.ReplyOnly ? Visibility.Visible : Visibility.Collapsed;
        // The Cc row stays visible whenever Cc has text, even if ShowCc is off. The toggle is
        // hidden whenever the row is visible or the compose is reply-only.
        _cCcRow.Visibility = c.ShowCc || c.Cc.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _cCcToggle!.Visibility = c.ShowCc || c.Cc.Length > 0 || c.ReplyOnly ? Visibility.Collapsed : Visibility.Visible;
        // The checkbox appears only for a signature that is not just whitespace. The signature
        // text shows only when that checkbox is also on.
        var sig = c.SignatureText.Trim().Length > 0;
        _cSignature.Visibility = sig ? Visibility.Visible : Visibility.Collapsed;
        _cSignature.IsChecked = c.SignatureOn;
        _cSignatureText.Text = c.SignatureText;
        _cSignatureText.Visibility = sig && c.SignatureOn ? Visibility.Visible : Visibility.Collapsed;
        _cQuote.Visibility = c.Quote.Trim().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Attachment chips are rebuilt from scratch on each render.
        _cFiles.Children.Clear();
        foreach (var f in c.Files) _cFiles.Children.Add(FileChip(f));
        RenderComposeState();
    }

    void RenderComposeState()
    {
        var c = _compose;
        if (c is null) return;
        // The status text follows a priority order: sending, then uploading, then saving, then
        // saved. Saved shows only when a save time exists and no edit came after it; otherwise the
        // text is empty.
        _cState.Text = c.Sending ? MailStrings.ComposeSending
            : c.IsUploading ? MailStrings.WinUploading
            : c.Saving ? MailStrings.ComposeDraftSaving
            : c.SavedAt is { } && !c.Dirty ? MailStrings.ComposeDraftSaved : "";
        // Send stays enabled for replies, forwards and reply-only composes. A New message also
        // needs its mailbox to still be in the mailbox list.
        _cSend.IsEnabled = !c.Sending && (c.ReplyOnly || c.Mode != MailComposeMode.New
            || _s.Mailboxes.Any(b => b.MailboxId == c.MailboxId));
        if (c.Error.Length > 0)
        {
            _cError.Text = MailTexts.Text(c.Error, c.ErrorDetails, c.ErrorDetails.FirstOrDefault());
            _cError.Visibility = Visibility.Visible;
        }
        else _cError.Visibility = Visibility.Collapsed;
    }

    UIElement FileChip(MailComposeFile f)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new GarvoraIcon
        {
            Glyph = f.Status == MailComposeFileStatus.Failed ? MailUx.GlyphWarning : MailUx.GlyphAttach,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0),
        });
        // Long file names are cut with an ellipsis at 200 pixels.
        var name = new TextBlock { Text = f.Name, MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(name);
        // Files in any other status, including forwarded originals, show their size.
        var state = f.Status switch
        {
            MailComposeFileStatus.Uploading => MailStrings.WinUploading,
            MailComposeFileStatus.Failed => MailTexts.Text(f.Error, null, null),
            _ => FormatSize(f.Size),
        };
        var meta = MailUx.Caption(state);
        meta.Margin = new Thickness(8, 0, 0, 0);
        meta.VerticalAlignment = VerticalAlignment.Center;
        meta.MaxWidth = 220;
        row.Children.Add(meta);
        if (f.Status == MailComposeFileStatus.Uploading)
            row.Children.Add(new Spinner { Width = 14, Height = 14, Margin = new Thickness(6, 0, 0, 0) });
        // The remove button's action captures the key, so it removes this file by key from
        // whatever compose is current when it is clicked.
        var key = f.Key;
        var x = MailUx.IconButton(MailUx.GlyphClose, MailStrings.ComposeRemoveAttachment(f.Name),
            "mail-compose-remove-" + key, () => Change(c => MailCompose.RemoveFile(c, key, DateTimeOffset.Now)));
        x.MinHeight = x.MinWidth = 32;
        row.Children.Add(x);
        var chip = new Border
        {
            Child = row, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 8, 6),
            BorderThickness = new Thickness(1), MinHeight = 40,
        };
        chip.SetResourceReference(Border.BorderBrushProperty, f.Status == MailComposeFileStatus.Failed
            ? "Garvora.Brand.Danger.Brush" : "Garvora.Brand.Border.Brush");
        // The attachment id and the spoken label "name, state" come from the file's key, name and
        // status text.
        return MailUx.Group("mail-compose-attachment-" + key, chip, f.Name + ", " + state);
    }

    /// <summary>Client-side recipient suggestions from cached mail.</summary>
    IEnumerable<string> KnownAddresses()
    {
        // Addresses are removed as duplicates by their bare address, ignoring case. Messages are
        // read before drafts, so the first form seen wins. Because the method yields lazily,
        // Suggest's Take(6) stops the scan early.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in _s.Messages)
            foreach (var addr in new[] { m.From }.Concat(m.To).Concat(m.Cc ?? new List<string>()))
            {
                var only = MailAddresses.AddressOf(addr);
                // An entry written with angle brackets is returned whole and trimmed, keeping its
                // name. Any other entry is returned as the bare address. Message addresses must
                // also pass LooksLikeEmail, but draft addresses need only be non-empty.
                if (only.Length > 0 && MailAddresses.LooksLikeEmail(only) && seen.Add(only)) yield return addr.Contains('<') ? addr.Trim() : only;
            }
        foreach (var d in _s.Drafts)
            foreach (var addr in d.To.Concat(d.Cc ?? new List<string>()))
            {
                var only = MailAddresses.AddressOf(addr);
                if (only.Length > 0 && seen.Add(only)) yield return addr.Trim();
            }
    }

    static (string Prefix, string Token) SplitLast(string text)
    {
        // For "x; ann" the cut is at index 1, so Prefix is "x; " and Token is "ann". Without a
        // comma or semicolon, Prefix is empty and the whole trimmed text is the Token.
        var cut = text.LastIndexOfAny(new[] { ',', ';' });
        return cut < 0 ? ("", text.Trim()) : (text[..(cut + 1)] + " ", text[(cut + 1)..].Trim());
    }

    void Suggest(TextBox box)
    {
        var (_, token) = SplitLast(box.Text);
        // Suggestions need at least two typed characters and are never offered for a reply-only
        // compose.
        if (token.Length < 2 || _compose is { ReplyOnly: true })
        {
            _suggest.IsOpen = false;
            return;
        }
        // Recipients already in the box are left out of the matches.
        var already = MailAddresses.ParseRecipients(box.Text).Select(MailAddresses.AddressOf)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matching is a case-insensitive substring test on the full entry, name included, and at
        // most six matches are kept.
        var matches = KnownAddresses()
            .Where(a => a.Contains(token, StringComparison.OrdinalIgnoreCase) && !already.Contains(MailAddresses.AddressOf(a)))
            .Take(6).ToList();
        if (matches.Count == 0)
        {
            _suggest.IsOpen = false;
            return;
        }
        _suggestList.ItemsSource = matches;
        _suggest.PlacementTarget = box;
        // The popup is as wide as the box, but never narrower than 260.
        _suggest.Width = Math.Max(260, box.ActualWidth);
        _suggest.IsOpen = true;
    }

    void ApplySuggestion()
    {
        // The target box is the one Suggest set as PlacementTarget.
        if (_suggestList.SelectedItem is not string addr || _suggest.PlacementTarget is not TextBox box) return;
        var (prefix, _) = SplitLast(box.Text);
        // Only the partial token is replaced. The appended ", " lets the next recipient be typed
        // right away, and the caret moves to the end.
        box.Text = prefix + addr + ", ";
        box.CaretIndex = box.Text.Length;
        _suggest.IsOpen = false;
        MailUx.Focus(box);
    }

    void PickFiles()
    {
        if (_compose is null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = MailStrings.ComposeAttach, Multiselect = true };
        // ShowDialog returns a nullable bool, so a cancelled dialog attaches nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) AttachFiles(dialog.FileNames);
    }

    void AttachFiles(string[] paths)
    {
        if (_compose is not { } c) return;
        var accepted = new List<(string Key, string Name, long Size, string Path)>();
        foreach (var p in paths)
        {
            try
            {
                var fi = new FileInfo(p);
                // Missing paths, and paths that throw one of the listed exceptions, are skipped
                // without notice.
                if (!fi.Exists) continue;
                // _fileSeq gives each accepted file a key such as "f1" or "f2". Uploads and chip
                // removal find the file by this key.
                accepted.Add(("f" + (++_fileSeq), fi.Name, fi.Length, fi.FullName));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
        if (accepted.Count == 0) return;
        // AddFiles can refuse the whole batch with a reason. In that case a toast shows the
        // reason, and nothing is attached or uploaded.
        var next = MailCompose.AddFiles(c, accepted.Select(x => (x.Key, x.Name, x.Size)).ToList(), DateTimeOffset.Now, out var reason);
        if (reason.Length > 0)
        {
            ShowToast(MailTexts.Text(reason, null, null), null, null, null);
            return;
        }
        // The new state is committed and rendered before the uploads start, so the chips appear
        // first.
        _compose = next;
        RenderComposeChrome();
        // Uploads are started without being awaited, one per file, all to the mailbox the compose
        // had at attach time.
        foreach (var file in accepted)
            _ = UploadAsync(next.MailboxId, file.Key, file.Name, file.Path, file.Size);
    }

    async Task UploadAsync(string mailboxId, string key, string name, string path, long size)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);
            // ConfigureAwait(true) brings the code back to the UI context, where _compose is read
            // and replaced.
            var up = await _store.UploadAsync(mailboxId, name, MailAttachmentRules.MimeOf(name), stream, size)
                .ConfigureAwait(true);
            // If the file was removed or the compose closed during the upload, the result is
            // dropped.
            if (_compose is { } c && c.Files.Any(f => f.Key == key)) _compose = MailCompose.FileUploaded(c, key, up);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // File-system and access errors map to "upload_failed", and other errors go through
            // MailErrors.CodeOf. Cancellation is not caught here, so it skips the re-render below.
            var code = ex is IOException or UnauthorizedAccessException ? "upload_failed" : MailErrors.CodeOf(ex);
            if (_compose is { } c && c.Files.Any(f => f.Key == key)) _compose = MailCompose.FileFailed(c, key, code);
        }
        RenderComposeChrome();
    }

    /// <summary>Suggests once the keystroke has settled, and never for text filled in from code.</summary>
    void QueueSuggest(TextBox box)
    {
        if (_composeSyncing) return;
        // At Background priority the call runs after pending input, so box.Text already includes
        // the keystroke.
        Dispatcher.BeginInvoke(() => Suggest(box), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Saves the compose as a draft now: on the server, or kept locally while offline.
    /// Edits made while it saves stay unsaved, and a failure keeps the draft dirty.</summary>
    async Task SaveDraftNowAsync()
    {
        // A save is not started while another save or a send is running. c is the snapshot that
        // gets saved.
        if (_compose is not { Saving: false, Sending: false } c) return;
        _compose = c with { Saving = true };
        RenderComposeState();
        // Empty draft ids are passed to the store as null.
        var (draft, local, error) = await _store.SaveDraftAsync(c.ServerDraftId is { Length: > 0 } sid ? sid : null,
            MailCompose.ToDraftInput(c), c.LocalDraftId is { Length: > 0 } lid ? lid : null);
        // If the compose closed during the save, the result is discarded.
        if (_compose is not { } now) return;
        var saved = draft is not null || local is not null;
        // A server draft clears the local id. Otherwise the returned local id, or the previous
        // one, is kept. Dirty stays true if the save failed or if ChangedAt moved past the
        // snapshot's. For example, a save of a snapshot taken at T1 with typing at T2 leaves Dirty
        // true. A failed save takes the store's error.
        _compose = now with
        {
            Saving = false,
            ServerDraftId = draft?.Id ?? now.ServerDraftId,
            LocalDraftId = draft is not null ? "" : local?.LocalId ?? now.LocalDraftId,
            SavedAt = saved ? DateTimeOffset.Now : now.SavedAt,
            Dirty = now.Dirty && (!saved || now.ChangedAt != c.ChangedAt),
            Error = saved ? now.Error : error,
        };
        RenderComposeState();
    }

    /// <summary>Validates, copies a forward's original files, and sends. A mail sent, or kept to
    /// send once online, closes the compose; a refusal stays in it with its reason.</summary>
    async Task SendAsync()
    {
        if (_compose is not { Sending: false } c) return;
        // Validate returns an error code, and its one detail, if any, becomes a one-item list.
        var invalid = MailCompose.Validate(c, out var detail);
        if (invalid.Length > 0)
        {
            _compose = c with { Error = invalid, ErrorDetails = detail.Length > 0 ? [detail] : [] };
            RenderComposeState();
            return;
        }
        // Any earlier error is cleared when sending starts.
        _compose = c with { Sending = true, Error = "" };
        RenderComposeState();
        // Only forwarded originals that have a source are uploaded again from the source message.
        // With none, forwarded is null.
        var originals = c.Files.Where(f => f.Status == MailComposeFileStatus.Forward && f.ForwardSource is not null)
            .Select(f => f.ForwardSource!).ToList();
        MailSendOutcome outcome;
        try
        {
            var forwarded = originals.Count == 0 ? null
                : await _store.ReuploadForForwardAsync(c.MailboxId, c.SourceFolder, c.SourceMessageId, originals);
            outcome = await _store.SendAsync(MailCompose.ToSendRequest(c, forwarded),
                c.ServerDraftId is { Length: > 0 } sid ? sid : null, c.LocalDraftId is { Length: > 0 } lid ? lid : null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var code = MailErrors.CodeOf(ex);
            // Any exception other than cancellation becomes a Failed outcome. A total that is too
            // large maps to the forward-specific text.
            outcome = new MailSendOutcome(MailSendStatus.Failed, code == "attachments_total_too_large" ? MailTexts.ForwardTooLarge : code, null);
        }
        // If the compose closed during the send, nothing more is done.
        if (_compose is null) return;
        if (outcome.Status == MailSendStatus.Failed)
        {
            // A failure keeps the compose open, and any recipients the outcome reports become the
            // error details.
            _compose = _compose with { Sending = false, Error = outcome.Error, ErrorDetails = outcome.Recipients ?? [] };
            RenderComposeState();
            return;
        }
        // The store has sent the mail or kept it to send later, and dropped its drafts: nothing is left to save.
        _compose = _compose with { Sending = false, Dirty = false };
        await CloseComposeAsync(save: true);
    }

    /// <summary>A file size in bytes, KB or MB, with one decimal above a kilobyte.</summary>
    static string FormatSize(long bytes) => bytes < 1024 ? bytes + " B"
        : bytes < 1024 * 1024 ? (bytes / 1024d).ToString("0.#", GarvoraLanguage.Culture) + " KB"
        : (bytes / (1024d * 1024d)).ToString("0.#", GarvoraLanguage.Culture) + " MB";
}
