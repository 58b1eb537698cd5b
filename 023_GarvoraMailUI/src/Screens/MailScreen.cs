/*
 * Builds and drives the mail screen's compose sheet: a header with a close button, a scrolling
 * form of labelled fields, and a footer with send, attach, save and discard actions. Each edit in
 * To, Cc, Subject or Body is folded into an immutable compose state through MailCompose.Edit, and
 * a timer asks MailCompose.ShouldAutosave on each tick whether to save a draft. StartCompose picks
 * the sending mailbox and builds the starting state; OpenCompose loads it into the controls and
 * starts autosave; CloseComposeAsync either saves or deletes drafts before clearing the state.
 * FillCompose writes state into the controls behind the _composeSyncing flag, so those writes are
 * not read back as user edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.Mail.Api;
using Garvora.UI;
using Garvora.UI.Controls;
using Garvora.Mail.UI.Core;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Strings;

namespace Garvora.Mail.UI.Screens;

/// <summary>Mailbox surface (inbox, compose, message reader).</summary>
public sealed partial class MailScreen : UserControl
{
    /// <summary>The compose sheet.</summary>
    private readonly DockPanel _composePane = new();
    /// <summary>
    /// The current compose state, or null when no compose is open; each edit swaps in a new record
    /// rather than changing this one, so reference equality tells one snapshot from another.
    /// </summary>
    private MailComposeState? _compose;
    /// <summary>
    /// Started by OpenCompose and stopped by CloseComposeAsync; its Tick handler, wired in
    /// BuildCompose, saves only when MailCompose.ShouldAutosave agrees.
    /// </summary>
    private readonly DispatcherTimer _autosave;
    /// <summary>
    /// Set only while FillCompose writes state into the text boxes, so the TextChanged handlers
    /// skip MailCompose.Edit for those writes.
    /// </summary>
    private bool _composeSyncing;
    private int _fileSeq;
    private readonly TextBlock _cTitle = new() { FontWeight = FontWeights.SemiBold, FontSize = 15 };
    private readonly ComboBox _cFrom = new();
    private readonly TextBox _cTo = Field();
    private readonly TextBox _cCc = Field();
    private readonly TextBox _cSubject = Field();
    private readonly TextBox _cBody = new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        MinHeight = 200, MinWidth = 0
    };
    /// <summary>
    /// Assigned in BuildCompose, so BuildCompose must run before anything reads it.
    /// </summary>
    private Button _cCcToggle = null!;
    private readonly CheckBox _cSignature = new();
    private readonly TextBlock _cSignatureText = new() { Style = MailUx.Style("Garvora.Style.Caption"), TextWrapping = TextWrapping.Wrap };
    private readonly Expander _cQuote = new();
    private readonly TextBlock _cReplyOnly = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Text = MailStrings.ComposeReplyOnly
    };
    /// <summary>
    /// A NaN ItemWidth lets each attachment chip take its own content width instead of a shared
    /// fixed width.
    /// </summary>
    private readonly WrapPanel _cFiles = new() { ItemWidth = double.NaN };
    private readonly TextBlock _cState = new()
    {
        Style = MailUx.Style("Garvora.Style.Caption"), HorizontalAlignment = HorizontalAlignment.Right
    };
    private readonly StateBanner _cError = new();
    /// <summary>
    /// Assigned in BuildCompose like _cCcToggle; the null-forgiving default holds only until then.
    /// </summary>
    private Button _cSend = null!;

    /// <summary>The contact autocomplete popup.</summary>
    private readonly Popup _suggest = new()
    {
        StaysOpen = true, Placement = PlacementMode.Bottom, AllowsTransparency = true
    };

    private readonly ListBox _suggestList = new()
    {
        MaxHeight = 220, MinWidth = 260
    };

    /// <summary>
    /// Filled by Labeled in BuildCompose into a label column and a field column.
    /// </summary>
    private readonly Grid _cFromRow;
    private readonly Grid _cCcRow;

    /// <summary>The local cache every write lands in.</summary>
    private readonly MailStore _store;
    /// <summary>The host's prefs for this surface.</summary>
    private readonly MailScreenOptions _opt;
    /// <summary>Where the prefs live (the host's config directory).</summary>
    private readonly string _prefsPath;
    private MailPanePrefs _prefs;
    private MailLayoutPlan? _plan;
    /// <summary>The latest snapshot - hydration is async and lands whenever.</summary>
    private MailState _s = new();
    private MailSelection _sel = new();
    /// <summary>True while a render is pending so a burst of events paints once.</summary>
    private bool _queued;

    /// <summary>False until the screen is mounted and the cache is hydrated.</summary>
    private bool _started;
    private string? _pendingMessage;
    private readonly Grid _root;
    /// <summary>The host holding the ModernNav menu - collapsed in focus mode.</summary>
    private readonly Border _navHost;
    private readonly DockPanel _listPane;
    private readonly GridSplitter _splitter;
    private readonly Grid _detailHost;
    private readonly Border _placeholder;
    private readonly Grid _overlay;
    private readonly ToastHost _toast;
    private readonly DialogHost _dialogs;
    private readonly Border _dropHint;

    // List pane.
    private readonly StackPanel _listTop;
    private readonly TextBlock _listTitle;
    private readonly TextBlock _listSubtitle;

    private readonly TextBox _search;
    private readonly TextBlock _searchHint;
    private Button? _searchClear;
    private readonly WrapPanel _filters;
    private readonly StackPanel _banners;
    private readonly Border _bulkBar;
    private readonly MailRowList _list;
    private readonly System.Collections.ObjectModel.ObservableCollection<MailRowModel> _rows = [];
    /// <summary>
    /// The list region below the subtitle: the sticky toolbar (search,
    /// filters, banners, bulk) over the results.
    /// </summary>
    private readonly ContentControl _listBody;
    private readonly StackPanel _listFooter;
    private Button? _listCompose;
    private readonly Grid _listGrid;
    private bool _syncing;
    private bool _userClick;
    private Dictionary<string, MailServerDraft> _draftsById = [];
    private DockPanel? _listHolderCache;
    private StackPanel? _pickerRowCache;

    // Message pane.
    private readonly DockPanel _messagePane;
    private readonly MailBodyView _body;
    private readonly MailActionBar _msgActions;
    private readonly StackPanel _msgHead;
    private readonly StackPanel _msgBanners;
    private readonly WrapPanel _msgAttachments;
    private readonly ContentControl _msgBodyHost;
    private bool _detailsOpen;
    private string? _imagesAllowedFor;

    private string _shownKey = "";

    /// <summary>
    /// Attachments downloaded for the open message, by attachment id. Word
    /// and Excel only launch from a real file; this keeps them and their
    /// temp folder until the message changes.
    /// </summary>
    private readonly Dictionary<string, string> _downloaded = new();
    private MailOpenMessage? _renderedOpen;

    /// <summary>
    /// The workspace nav, in ModernNav's vocabulary: a rail with collapsed
    /// icons, an expanded list with sections and counts, and a flyout
    /// picker when the rail is folded.
    /// </summary>
    private readonly StackPanel _nav;
    private readonly ScrollViewer _navScroll;
    /// <summary>The switcher and view pickers at the top of the lists pane.</summary>
    private readonly Button _boxPicker;
    private readonly Button _viewPicker;

    // Compose pane.

    private static TextBox Field() => new() { MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 2, 6, 2) };

    /// <summary>
    /// Creates the compose controls and wires their events; since the handlers are added rather
    /// than replaced, calling this more than once would attach each handler again.
    /// </summary>
    private void BuildCompose()
    {
        _composePane.TestId("mail-compose");
        _composePane.SetResourceReference(BackgroundProperty, "Garvora.Brand.Surface.Brush");
        var head = new DockPanel { Margin = new Thickness(12, 6, 6, 4) };
        var close = MailUx.IconButton(MailUx.GlyphClose, MailStrings.CommonClose, "mail-compose-close",
            () => CloseComposeAsync(save: true));
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        _cTitle.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(_cTitle);
        // The header and footer are docked and added before the ScrollViewer, because a DockPanel
        // by default stretches its last child over the space that is left; the form therefore
        // scrolls between a fixed header and a fixed footer.
        DockPanel.SetDock(head, Dock.Top);
        _composePane.Children.Add(head);
        var footer = new DockPanel { Margin = new Thickness(12, 6, 12, 10) };
        var send = MailUx.Row(
            new GarvoraIcon { Glyph = MailUx.GlyphSend, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock
            {
                Text = MailStrings.ComposeSend, Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        _cSend = new Button { Content = send, MinHeight = 40, Padding = new Thickness(16, 4, 18, 4), Margin = new Thickness(0, 0, 8, 0), ToolTip = MailStrings.ComposeSend + " (Ctrl+Enter)" };
        _cSend.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        _cSend.TestId("mail-compose-send").A11yName(MailStrings.ComposeSend);
        // The Click handler starts the send and does not await the returned task.
        _cSend.Click += (_, _) => SendAsync();
        var attach = MailUx.IconButton(MailUx.GlyphAttach, MailStrings.ComposeAttach, "mail-compose-attach",
            PickFiles);
        var save = MailUx.IconButton(MailUx.GlyphSave, MailStrings.ComposeSaveDraft, "mail-compose-save-draft",
            () => SaveDraftNowAsync());
        var discard = MailUx.IconButton(MailUx.GlyphTrash, MailStrings.ComposeDiscard, "mail-compose-discard",
            () => CloseComposeAsync(save: false));
        var actions = MailUx.Row(_cSend, attach, save, discard);
        DockPanel.SetDock(actions, Dock.Left);
        footer.Children.Add(actions);
        _cState.VerticalAlignment = VerticalAlignment.Center;
        _cState.HorizontalAlignment = HorizontalAlignment.Right;
        _cState.TestId("mail-compose-draft-state");
        footer.Children.Add(_cState);
        DockPanel.SetDock(footer, Dock.Bottom);
        _composePane.Children.Add(footer);
        var body = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
        _cFrom.TestId("mail-compose-from").A11yName(MailStrings.ComposeFrom);
        _cFrom.SelectionChanged += OnFromChanged;
        Labeled(_cFromRow, MailStrings.ComposeFrom, _cFrom);
        body.Children.Add(_cFromRow);
        var toRow = new Grid();
        // Showing Cc goes through Change on the compose state rather than toggling visibility
        // directly, so it is part of the state that gets rendered.
        _cCcToggle = MailUx.Button(MailStrings.ComposeAddCc, "mail-compose-cc-toggle",
            () => Change(c => c with { ShowCc = true }, _cCc));
        _cCcToggle.Margin = new Thickness(6, 0, 0, 0);
        _cTo.TestId("mail-compose-to").A11yName(MailStrings.ComposeTo);
        var toField = new DockPanel();
        DockPanel.SetDock(_cCcToggle, Dock.Right);
        toField.Children.Add(_cCcToggle);
        toField.Children.Add(_cTo);
        Labeled(toRow, MailStrings.ComposeTo, toField);
        body.Children.Add(toRow);
        _cReplyOnly.Margin = new Thickness(0, 2, 0, 2);
        _cReplyOnly.TestId("mail-compose-reply-only");
        body.Children.Add(_cReplyOnly);
        _cCc.TestId("mail-compose-cc").A11yName(MailStrings.ComposeCc);
        Labeled(_cCcRow, MailStrings.ComposeCc, _cCc);
        body.Children.Add(_cCcRow);
        var subjectRow = new Grid();
        _cSubject.TestId("mail-compose-subject").A11yName(MailStrings.ComposeSubject);
        Labeled(subjectRow, MailStrings.ComposeSubject, _cSubject);
        body.Children.Add(subjectRow);
        _cBody.TestId("mail-compose-body").A11yName(MailStrings.ComposeBodyHint);
        _cBody.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(_cBody);
        _cSignature.Content = MailStrings.ComposeSignature;
        _cSignature.TestId("mail-compose-signature").A11yName(MailStrings.ComposeSignature);
        // Click fires after the CheckBox has toggled, so IsChecked already holds the new value
        // when the state is updated.
        _cSignature.Click += (_, _) =>
            Change(c => c with { SignatureOn = _cSignature.IsChecked == true });
        body.Children.Add(_cSignature);
        _cSignatureText.Margin = new Thickness(24, 2, 0, 0);
        body.Children.Add(_cSignatureText);
        _cQuote.Header = MailStrings.ComposeShowQuote;
        _cQuote.TestId("mail-compose-quote").A11yName(MailStrings.ComposeShowQuote);
        body.Children.Add(_cQuote);
        AutomationProperties.SetAutomationId(_cFiles, "mail-compose-attachments");
        body.Children.Add(_cFiles);
        _cError.TestId("mail-compose-error");
        body.Children.Add(_cError);
        _composePane.Children.Add(new ScrollViewer
        {
            Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        // Every edit re-plans from the domain, so autosave sees the newest text.
        foreach (var (box, apply) in new (TextBox, Func<MailComposeState, string, MailComposeState>)[]
        { (_cTo, (c, v) => c with { To = v }), (_cCc, (c, v) => c with { Cc = v }),
            (_cSubject, (c, v) => c with { Subject = v }), (_cBody, (c, v) => c with { Body = v })
        })
        {
            // Each handler reads bound.Text when the event fires, so the state always takes the
            // box's current text rather than a captured value.
            var bound = box;
            bound.TextChanged += (_, _) =>
            {
                // This drops programmatic writes made by FillCompose and any text change that
                // arrives while no compose is open.
                if (_composeSyncing || _compose is null) return;
                // Passes the current time alongside the edit, the same clock that ShouldAutosave
                // later compares against on each timer tick.
                _compose = MailCompose.Edit(_compose, d => apply(d, bound.Text), DateTimeOffset.Now);
                // Only the compose state display is refreshed here, not the whole screen, so
                // typing does not rebuild the list or reader.
                RenderComposeState();
            };
        }
        var suggestBorder = new Border
        {
            Child = _suggestList, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Padding = new Thickness(2)
        };
        suggestBorder.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        suggestBorder.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        _suggest.Child = suggestBorder;
        _suggestList.TestId("mail-compose-suggestions");
        _suggestList.MouseLeftButtonUp += (_, _) => ApplySuggestion();
        // Enter and Tab are marked handled so that picking a suggestion does not also move focus
        // or reach other key handlers.
        _suggestList.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Tab)
            {
                e.Handled = true;
                ApplySuggestion();
            }
        };
        // Only To and Cc get contact suggestions; Subject and Body do not.
        foreach (var box in new[] { _cTo, _cCc })
        {
            box.TextChanged += (_, _) => QueueSuggest(box);
            box.PreviewKeyDown += (_, e) =>
            {
                // Only Down and Escape, and only while the popup is open, are intercepted; all
                // other keys reach the text box unchanged.
                if (e.Key is not (Key.Down or Key.Escape) || !_suggest.IsOpen) return;
                e.Handled = true;
                // Escape closes the popup; Down moves focus into the list so the arrow keys browse
                // suggestions.
                if (e.Key == Key.Escape) _suggest.IsOpen = false;
                else _suggestList.Focus();
            };
        }
        // The timer only asks; whether a save is due is decided by MailCompose.ShouldAutosave from
        // the state and the current time.
        _autosave.Tick += (_, _) =>
        {
            if (_compose is { } c && MailCompose.ShouldAutosave(c, DateTimeOffset.Now))
                SaveDraftNowAsync();
        };
    }

    /// <summary>
    /// Lays a row out as a fixed 84-pixel label column and a star-sized field column that takes the
    /// remaining width. It adds columns to the grid passed in, so calling it twice on one grid
    /// would add four columns.
    /// </summary>
    private static void Labeled(Grid g, string label, UIElement field)
    {
        g.Margin = new Thickness(0, 4, 0, 0);
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The label is never given a column, so it stays in column 0 by default.
        var l = MailUx.Muted(label);
        l.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(l);
        Grid.SetColumn(field, 1);
        g.Children.Add(field);
    }

    /// <summary>
    /// Works from a local copy of _s, so a snapshot landing mid-call cannot mix two states.
    /// </summary>
    private void StartCompose(MailComposeMode mode, string? to = null)
    {
        var s = _s;
        // A new message quotes nothing; reply and forward modes need the open message.
        var message = mode == MailComposeMode.New ? null : s.Open?.Message;
        // Replies use the open message's mailbox, falling back to the current one; a new message
        // always uses the current mailbox.
        var boxId = mode == MailComposeMode.New ? s.MailboxId : s.Open?.MailboxId ?? s.MailboxId;
        // Fallbacks: a new message in a mailbox that cannot compose moves to the first mailbox
        // that can; a reply whose mailbox cannot compose still takes that mailbox by id, so the
        // composability check is dropped for that case.
        var box = s.Mailboxes.FirstOrDefault(b => b.MailboxId == boxId && MailboxAbilities.For(b, _opt.IsAccountOwner).CanCompose)
                   ?? (mode == MailComposeMode.New
                       ? s.Mailboxes.FirstOrDefault(b => MailboxAbilities.For(b, _opt.IsAccountOwner).CanCompose)
                       : s.Mailboxes.FirstOrDefault(b => b.MailboxId == boxId));
            // Returns silently when no mailbox matches, or when a reply or forward has no open
            // message.
            if (box is null || (mode != MailComposeMode.New && message is null)) return;
            // A missing folder falls back to "incoming". The "{date}" and "{sender}" placeholders
            // are passed into the quote header string, and the Dates argument is passed alongside
            // them.
            OpenCompose(MailCompose.Start(mode, box, message, s.Open?.Folder ?? "incoming",
                _opt.IsAccountOwner, new(MailStrings.ComposeQuoteHeader("{date}", "{sender}"), MailStrings.ComposeForwardSeparator,
                MailStrings.MsgFrom, MailStrings.MsgDate, MailStrings.ComposeSubject, MailStrings.MsgTo, MailStrings.MsgCc), Dates, to));
        }

    /// <summary>
    /// Order matters: the state is set before FillCompose reads it, the controls are filled before
    /// rendering, and layout is redone before focus moves so the target control is in place.
    /// </summary>
    private void OpenCompose(MailComposeState state)
    {
        _compose = state;
        FillCompose();
        _autosave.Start();
        Render(force: false);
        Relayout();
        // A new message with no recipient focuses To; a reply-only compose or one that already has
        // recipients focuses Body; anything else focuses To. For example, a reply with To already
        // filled lands in Body.
        MailUx.Focus(state.Mode == MailComposeMode.New && state.To.Length == 0 ? _cTo
            : state.ReplyOnly || state.To.Length > 0 ? _cBody : _cTo);
    }

    /// <summary>
    /// Captures the state before any await, so the rest of the method deals with the compose that
    /// was open when the close began.
    /// </summary>
    private async Task CloseComposeAsync(bool save)
    {
        var state = _compose;
        if (state is null) return;
        if (save)
        {
            // A blank compose has nothing worth keeping - closing it after an
            // accidental autosave must not leave a "(no subject)" draft behind.
            if (state.Dirty && !state.IsBlank) await SaveDraftNowAsync();
        }
        else
        {
            // A blank compose is discarded without asking; declining the confirmation returns and
            // leaves the compose open.
            if (!state.IsBlank && !await ConfirmAsync(MailStrings.ComposeDiscard, MailStrings.ComposeDiscardConfirm,
                    MailStrings.ComposeDiscard, "mail-compose-discard-confirm")) return;
            // A server copy must go now - the next drafts refresh must not
            // still find it. A copy that never saved only needs forgetting.
            if (state.ServerDraftId is { Length: > 0 } serverId)
                await _store.DeleteDraftAsync(serverId);
            // The local copy is removed without awaiting, after any server delete has finished.
            if (state.LocalDraftId is { Length: > 0 } localId) _store.DeleteLocalDraft(localId);
        }
        // Only hide what this close actually closed.
        if (_compose is { } current && !ReferenceEquals(current, state) && current.ChangedAt != state.ChangedAt) return;
        _compose = null;
        _autosave.Stop();
        // The popup has StaysOpen set, so it must be closed explicitly here or it would outlive
        // the compose sheet.
        _suggest.IsOpen = false;
        Relayout();
        Render();
        // Focus goes back to the reader if a message is open, otherwise to the list.
        MailUx.Focus(_s.Open is null ? _list : _messagePane);
    }

    /// <summary>
    /// Writes the whole compose state into the controls in one pass and does nothing when no
    /// compose is open.
    /// </summary>
    private void FillCompose()
    {
        var state = _compose;
        if (state is null) return;
        // With the flag set, the four TextChanged handlers skip Edit, so loading a state is not
        // recorded as a user change and does not affect autosave.
        _composeSyncing = true;
        try
        {
            _cTo.Text = state.To;
            _cCc.Text = state.Cc;
            _cSubject.Text = state.Subject;
            _cBody.Text = state.Body;
            _cQuote.Content = new TextBlock
            {
                Text = state.Quote, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 4, 0, 4)
            };
            // The quote starts collapsed every time a state is loaded, whatever its last expanded
            // state was.
            _cQuote.IsExpanded = false;
            FillFrom(state);
        }
        finally { _composeSyncing = false; }
        // Runs after the flag is cleared, outside the protected block.
        RenderComposeChrome();
    }
}
