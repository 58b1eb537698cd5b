using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Strings;
using Garvora.Mail.UI.Core;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Theme;

namespace Garvora.Mail.UI.Screens;

/// <summary>
/// The mail screen as a three-pane master/detail view: account and mailbox navigation,
/// the message list, and the reader with its actions, attachments and composer. It
/// renders the state of <see cref="MailStore"/> and forwards gestures to it. The list
/// width, the navigation pane and the density are remembered per device.
/// </summary>
public sealed partial class MailScreen : UserControl
{
    /// <summary>Creates the screen over a store and starts loading on first display.</summary>
    public MailScreen(MailStore store, MailScreenOptions options)
    {
        _store = store;
        _opt = options;
        _s = store.State;
        // Without a data directory the path is empty. Preferences then load as defaults and are
        // never saved.
        _prefsPath = options.DataDirectory.Length > 0 ? Path.Combine(options.DataDirectory, "mail-ui.json") : "";
        _prefs = LoadPrefs(_prefsPath);
        // This plan assumes 480 until the control has a real width, and Relayout replaces it.
        _plan = MailLayout.For(480d, _prefs, false);
        if (options.DataDirectory.Length > 0) MailBodyView.Configure(options.DataDirectory);
        // StartAsync opens this message once its mailbox is loaded, then clears it.
        _pendingMessage = options.MessageId;

        Focusable = true;
        FocusVisualStyle = null;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        // The panes' parts; the Build methods below fill and wire them.
        _autosave = new DispatcherTimer { Interval = MailCompose.AutosaveDelay };
        _cFromRow = new Grid();
        _cCcRow = new Grid();
        _root = new Grid();
        _nav = new StackPanel();
        _navScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _navHost = new Border();
        _boxPicker = new Button { HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 4, 10, 4) };
        _viewPicker = new Button { MinHeight = 32, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 0, 6, 6) };
        _listPane = new DockPanel();
        _splitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        _detailHost = new Grid();
        _placeholder = new Border();
        _overlay = new Grid { Visibility = Visibility.Collapsed };
        _toast = new ToastHost();
        _dialogs = new DialogHost();
        _dropHint = new Border { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        _listTop = new StackPanel();
        _listTitle = MailUx.Text("", "Garvora.Text.Title");
        _listSubtitle = MailUx.Caption("", muted: true);
        _search = new TextBox { MinHeight = 36, Padding = new Thickness(28, 2, 34, 2), VerticalContentAlignment = VerticalAlignment.Center };
        _searchHint = MailUx.Muted(MailStrings.ListSearchHint);
        _filters = new WrapPanel { Margin = new Thickness(10, 6, 10, 0) };
        _banners = new StackPanel();
        _bulkBar = new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(8, 6, 8, 0) };
        _list = new MailRowList { SelectionMode = SelectionMode.Extended };
        _listBody = new ContentControl { Focusable = false };
        _listFooter = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
        _listGrid = new Grid();
        _messagePane = new DockPanel();
        _body = new MailBodyView();
        _msgActions = new MailActionBar { Margin = new Thickness(6, 4, 6, 0) };
        _msgHead = new StackPanel { Margin = new Thickness(16, 8, 16, 4) };
        _msgBanners = new StackPanel();
        _msgAttachments = new WrapPanel { Margin = new Thickness(16, 4, 16, 0) };
        _msgBodyHost = new ContentControl { Focusable = false };
        BuildNav();
        BuildList();
        BuildMessage();
        BuildCompose();

        // The grid is permanent; its columns are re-weighted on resize (three panes down
        // to one).
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400), MinWidth = 0 });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_navHost, 0);
        Grid.SetColumn(_listPane, 1);
        Grid.SetColumn(_splitter, 2);
        Grid.SetColumn(_detailHost, 3);
        _navHost.BorderThickness = new Thickness(0, 0, 1, 0);
        _navHost.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        _navHost.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        _splitter.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.Border.Brush");
        _splitter.TestId("mail-pane-splitter").A11yName(MailStrings.WinSplitter);
        // The list column's measured width after a drag becomes the stored preference.
        _splitter.DragCompleted += (_, _) => RememberListWidth(_root.ColumnDefinitions[1].ActualWidth);
        _splitter.KeyDown += OnSplitterKey;
        var selectHint = MailUx.Muted(MailStrings.WinSelectMessage, multiline: true);
        selectHint.HorizontalAlignment = HorizontalAlignment.Center;
        selectHint.VerticalAlignment = VerticalAlignment.Center;
        _placeholder.Child = selectHint;
        _detailHost.Children.Add(_placeholder);
        _detailHost.Children.Add(_messagePane);
        _detailHost.Children.Add(_composePane);
        _root.Children.Add(_navHost);
        _root.Children.Add(_listPane);
        _root.Children.Add(_splitter);
        _root.Children.Add(_detailHost);
        var dropText = MailUx.Text(MailStrings.WinDropFiles, "Garvora.Text.Title", bold: true);
        dropText.HorizontalAlignment = HorizontalAlignment.Center;
        dropText.VerticalAlignment = VerticalAlignment.Center;
        _dropHint.Child = dropText;
        _dropHint.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.AccentSoft.Brush");
        _dropHint.BorderThickness = new Thickness(2);
        _dropHint.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Accent.Brush");
        var layer = new Grid();
        layer.Children.Add(_root);
        layer.Children.Add(_dropHint);
        layer.Children.Add(_overlay);
        layer.Children.Add(_toast);
        layer.Children.Add(_dialogs);
        Content = MailUx.Group("mail-home", layer, MailStrings.CommonMail);
        AllowDrop = true;
        DragEnter += OnDragOver;
        DragOver += OnDragOver;
        DragLeave += (_, _) => _dropHint.Visibility = Visibility.Collapsed;
        Drop += OnDrop;
        PreviewKeyDown += OnKey;
        SizeChanged += (_, _) => Relayout();
        Loaded += OnLoaded;
        // Unloading drops the store subscription and stops autosave. OnLoaded restores the
        // subscription.
        Unloaded += (_, _) => { _store.Changed -= OnChanged; GarvoraLanguage.Changed -= OnLanguageChanged; _autosave.Stop(); };
    }

    // Forced, so every pane redraws its text in the new language regardless of change
    // detection.
    private void OnLanguageChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => Render(force: true));

    /// <summary>Lets the screen handle a back gesture; true when it did.</summary>
    public bool HandleBack() => Back();

    /// <summary>Date and time text, culture aware and rendered in the user's own timezone.</summary>
    internal MailDateFormat Dates => new(GarvoraLanguage.Culture, TimeZoneInfo.Local);

    // Subscriptions are renewed on every load, but loading starts only once.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing first means a control loaded again after an unload is subscribed exactly once.
        // Removing a handler that is not attached does nothing.
        _store.Changed -= OnChanged;
        _store.Changed += OnChanged;
        GarvoraLanguage.Changed -= OnLanguageChanged;
        GarvoraLanguage.Changed += OnLanguageChanged;
        // Changes made while unloaded were not observed, so the cached state is refreshed before
        // painting.
        _s = _store.State;
        Render(force: true);
        if (_started) return;
        // Set before the first await, so another Loaded during a slow start never starts loading
        // again.
        _started = true;
        _ = StartAsync();
    }

    /// <summary>Loads accounts and the first mailbox, then settles anything pending.</summary>
    private async Task StartAsync()
    {
        if (!_store.State.Started) await _store.StartAsync(_opt.IsAccountOwner, _opt.MailboxId);
        else
        {
            // The mailbox from the options is selected only when it differs from the one already
            // loaded.
            if (_opt.MailboxId is { Length: > 0 } id && id != _store.State.MailboxId)
                await _store.SelectMailboxAsync(id);

            // Returning to a loaded screen refreshes the mailbox list on staleness, so a
            // mailbox created or archived elsewhere shows up without restarting the app.
            await _store.RefreshMailboxesIfStaleAsync(TimeSpan.FromMinutes(5));
        }

        // A deep link opens its message once the mailbox that can hold it is loaded.
        var pending = _pendingMessage;
        if (!string.IsNullOrEmpty(pending))
        {
            // Cleared before the await, so the deep link is opened at most once.
            _pendingMessage = null;
            await _store.OpenMessageAsync(pending);
        }

        // Drafts that could not reach the server earlier leave on their own.
        if (_store.HasLocalDrafts) _ = _store.SyncLocalDraftsAsync();
    }

    /// <summary>Coalesces a burst of state changes into one paint per dispatcher beat.</summary>
    private void OnChanged(MailState _)
    {
        // A paint is already queued, and it reads the latest state when it runs, so this change is
        // covered.
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // Cleared before Render, so a change raised while painting queues one more paint
            // instead of being lost.
            _queued = false;
            Render();
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>Paints the current store state into the panes.</summary>
    private void Render(bool force = false)
    {
        var cur = _store.State;
        var prev = _s;
        _s = cur;

        // Store notices surface once, as toasts, then are consumed so they never repeat.
        if (cur.Notice.Length > 0)
        {
            // Consumed right after showing, so a later render of the same state does not repeat
            // the toast.
            ShowToast(MailTexts.Text(cur.Notice, cur.NoticeDetails));
            _store.ClearNotice();
        }

        // Layout comes first, so the panes below render for the plan that matches the current
        // width and whether a detail is open.
        Relayout();
        // The mailbox list is compared by reference, so a new list counts as a change even when
        // its content is equal.
        RenderNav(cur, force || NavChanged(prev, cur));
        RenderList(cur, force);
        // The reader repaints only when the open entry changes, unless forced.
        RenderMessage(cur, force || prev.Open != cur.Open);
        RenderComposeChrome();
    }

    /// <summary>True when the account or mailbox structure changed enough to re-render nav.</summary>
    private static bool NavChanged(MailState a, MailState b) =>
        !ReferenceEquals(a.Mailboxes, b.Mailboxes) || a.MailboxId != b.MailboxId || a.View != b.View
        || a.DraftCounts != b.DraftCounts || a.Unrouted != b.Unrouted || a.SharedToMe != b.SharedToMe
        || a.HasMailboxes != b.HasMailboxes;

    /// <summary>True when the middle pane currently shows a message or the composer.</summary>
    private bool DetailOpen => _compose is not null || _s.Open is not null;

    /// <summary>Re-applies the pane layout: widths and which panes the current width allows.</summary>
    private void Relayout()
    {
        // Before the first layout ActualWidth is 0, so the plan is taken for 480, the same width
        // the constructor uses.
        var plan = MailLayout.For(ActualWidth > 0 ? ActualWidth : 480, _prefs, DetailOpen);
        bool modeChanged = plan != _plan;
        _plan = plan;

        var cols = _root.ColumnDefinitions;
        if (plan.SinglePane)
        {
            cols[0].Width = new GridLength(0);
            cols[1].Width = plan.ShowList ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            cols[2].Width = new GridLength(0);
            cols[3].Width = plan.ShowDetail ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            _navHost.Visibility = Visibility.Collapsed;
            _splitter.Visibility = Visibility.Collapsed;
            _listPane.Visibility = plan.ShowList ? Visibility.Visible : Visibility.Collapsed;
            _detailHost.Visibility = plan.ShowDetail ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            cols[0].Width = new GridLength(plan.NavWidth);
            cols[1].Width = new GridLength(plan.ListWidth);
            // The list stays between 360 and 480 when wide, and between 340 and 420 otherwise.
            cols[1].MinWidth = plan.Class == MailWidthClass.Wide ? 360 : 340;
            cols[1].MaxWidth = plan.Class == MailWidthClass.Wide ? 480 : 420;
            cols[2].Width = new GridLength(8);
            // The detail pane takes whatever is left, and that is all it gets: the list
            // width is the design's choice, so opening a message never squeezes it.
            cols[3].Width = new GridLength(1, GridUnitType.Star);
            // The reader keeps a readable minimum width.
            cols[3].MinWidth = 360;
            _navHost.Visibility = Visibility.Visible;
            _splitter.Visibility = plan.ShowSplitter ? Visibility.Visible : Visibility.Collapsed;
            _listPane.Visibility = Visibility.Visible;
            _detailHost.Visibility = Visibility.Visible;
        }

        // Single pane drops the list's two-pane bounds: MinWidth and MaxWidth go to 0, then
        // MaxWidth is lifted to infinity, so the star column is left unbounded and fills the width
        // instead of staying within 340 to 480.
        if (plan.SinglePane) { cols[1].MinWidth = cols[1].MaxWidth = 0; }
        if (plan.SinglePane) { cols[1].MaxWidth = double.PositiveInfinity; }
        if (plan.SinglePane) { cols[3].MinWidth = 0; }
        // The placeholder shows only when neither a message nor the composer is open.
        _placeholder.Visibility = DetailOpen ? Visibility.Collapsed : Visibility.Visible;
        // The composer takes the detail pane over an open message.
        _messagePane.Visibility = _compose is null && _s.Open is not null
            ? Visibility.Visible : Visibility.Collapsed;
        _composePane.Visibility = _compose is not null ? Visibility.Visible : Visibility.Collapsed;

        // Pane choices follow the width, but an unchanged plan leaves the panes' own
        // rendering alone.
        if (modeChanged) { ApplyNavMode(); ApplyListMode(); ApplyMessageMode(); }
    }

    /// <summary>Persists the list width, clamped to what fits now, and applies it.</summary>
    private void RememberListWidth(double width)
    {
        // There is nothing to store before layout, or from a collapsed column.
        if (width <= 0 || ActualWidth <= 0) return;
        _prefs = _prefs with { ListWidth = MailLayout.ClampListWidth(ActualWidth, width) };
        SavePrefs();
        Relayout();
    }

    /// <summary>Arrow keys nudge the splitter for keyboard users.</summary>
    private void OnSplitterKey(object sender, KeyEventArgs e)
    {
        // Each arrow press moves the list edge by 16 px. From 400, Right asks for 416, and the
        // clamp may cut that back.
        int delta = e.Key switch { Key.Left => -16, Key.Right => 16, _ => 0 };
        if (delta == 0) return;
        e.Handled = true;
        // Starts from the planned width rather than the measured column.
        RememberListWidth(_plan.ListWidth + delta);
    }

    /// <summary>Collapsing is the user's choice, independent of the width.</summary>
    private void SetNavExpanded(bool expanded)
    {
        _prefs = _prefs with { NavExpanded = expanded };
        SavePrefs();
        Relayout();
        RenderNav(_s, force: true);
    }

    /// <summary>Density is the user's choice too.</summary>
    private void SetDense(bool dense)
    {
        _prefs = _prefs with { Dense = dense };
        SavePrefs();
        Relayout();
        RenderList(_s, force: true);
    }

    /// <summary>The list width, the navigation pane and the density persist per device.</summary>
    private static MailPanePrefs LoadPrefs(string path)
    {
        try
        {
            // A missing file or an empty path gives the defaults, and so do read and access
            // errors.
            return path.Length > 0 && File.Exists(path) ? MailPanePrefs.Parse(File.ReadAllText(path)) : new();
        }
        catch (IOException)
        {
            return new();
        }
        catch (UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>Best effort: preferences are courtesy, never a reason to fail the UI.</summary>
    private void SavePrefs()
    {
        if (_prefsPath.Length == 0) return;
        try
        {
            // The path was combined from a non-empty directory, so its directory name is not null.
            // Creating a directory that already exists does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(_prefsPath)!);
            File.WriteAllText(_prefsPath, _prefs.Serialize());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Publishes a toast and tags its action, which is a template part rather than a screen child.</summary>
    internal void ShowToast(string text, string? action = null, Action? onAction = null, string? actionId = null)
    {
        _toast.Show(text, action, onAction);
        // The template must be applied before PART_Action can be found. Without it, the lookup on
        // a fresh toast finds nothing.
        _toast.ApplyTemplate();
        // When the caller gives no id, the action is tagged toast-action.
        if (((Control)_toast).Template?.FindName("PART_Action", _toast) is FrameworkElement part)
            System.Windows.Automation.AutomationProperties.SetAutomationId(part, actionId ?? "toast-action");
    }

    /// <summary>A destructive confirmation, modal within the screen.</summary>
    internal Task<bool> ConfirmAsync(string title, string message, string confirm, string testId) =>
        _dialogs.ShowAsync(new GarvoraDialog
        {
            Title = title,
            Content = GarvoraDialogs.Message(message),
            PrimaryText = confirm,
            IsDestructive = true,
        }.TestId(testId));

    /// <summary>Hands a link to the host (a browser) when one is wired, else the shell.</summary>
    internal void OpenExternal(string url)
    {
        if (_opt.OpenExternal is { } open) { open(url); return; }
        // A link the shell cannot open is dropped without an error.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { }
    }

    /// <summary>The web client's address for a page of it, or null when the host gave none.</summary>
    private string? WebUrl(string? messageId = null, string? section = null) =>
        _opt.WebUrl?.Invoke(_s.MailboxId, messageId, section);

    /// <summary>
    /// Runs the shortcut a keystroke names. Resolution is pure; this is only the WPF edge
    /// that reads the modifier state and tells the keymap whether a text box has focus.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;

        // Scrolling keys belong to the reader while it has focus.
        if (Keyboard.FocusedElement is DependencyObject focus && IsInside(focus, _body) && key is
            Key.Space or Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Up or Key.Down)
            return;

        // Plain up and down move the list's own selection while it has focus.
        if (Keyboard.FocusedElement is DependencyObject list && IsInside(list, _list)
            && key is Key.Up or Key.Down && mods == ModifierKeys.None) return;

        // The early returns above leave the key unhandled, so the reader scrolls and the list
        // moves its own selection.
        var cmd = MailKeymap.Resolve(
            new MailKeyStroke(key.ToString(), mods.HasFlag(ModifierKeys.Control),
                mods.HasFlag(ModifierKeys.Shift), mods.HasFlag(ModifierKeys.Alt)),
            new MailKeyContext(MailUx.IsTextInput(Keyboard.FocusedElement), _compose is not null));
        if (cmd == MailCommand.None) return;
        // Marked handled only when the command ran, so a refused shortcut still reaches the
        // focused control.
        if (Execute(cmd)) e.Handled = true;
    }

    /// <summary>True when the node lies within the container in the visual or logical tree.</summary>
    private static bool IsInside(DependencyObject node, DependencyObject container)
    {
        // Visual parents are followed for visuals and logical parents for anything else, so focus
        // in non-visual content still walks up to its container.
        for (DependencyObject? d = node; d is not null;
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d))
            if (ReferenceEquals(d, container)) return true;
        return false;
    }

    /// <summary>
    /// Runs a resolved command. It re-checks what the open mailbox allows so a shortcut
    /// can never do what a disabled button would not.
    /// </summary>
    private bool Execute(MailCommand cmd)
    {
        // One snapshot of the state serves every check below.
        var state = _s;
        var abilities = state.Abilities;
        switch (cmd)
        {
            case MailCommand.Next:
            case MailCommand.Previous:
                return Step(cmd == MailCommand.Next ? 1 : -1);
            case MailCommand.Open:
                // Open acts on the list's selection. With no selection the key is left unhandled.
                if (_list.SelectedItem is MailRowModel row)
                {
                    OpenRow(row);
                    return true;
                }

                return false;
            case MailCommand.Back:
                return Back();
            case MailCommand.Reply:
                // Reply needs a loaded message, not just an open entry, plus the reply ability.
                if (state.Open?.Message is not null && abilities.CanReply)
                {
                    StartCompose(MailComposeMode.Reply);
                    return true;
                }

                return false;
            case MailCommand.ReplyAll:
                if (state.Open?.Message is not null && abilities.CanReply)
                {
                    StartCompose(MailComposeMode.ReplyAll);
                    return true;
                }

                return false;
            case MailCommand.Forward:
                if (state.Open?.Message is not null && abilities.CanCompose)
                {
                    StartCompose(MailComposeMode.Forward);
                    return true;
                }

                return false;
            case MailCommand.Delete:
                DeleteSelectedAsync();
                return true;
            case MailCommand.Compose:
                if (CanComposeAnywhere())
                {
                    StartCompose(MailComposeMode.New);
                    return true;
                }

                return false;
            case MailCommand.Refresh:
                RefreshAllAsync();
                return true;
            case MailCommand.Search:
                FocusSearch();
                return true;
            case MailCommand.ToggleUnread:
                // It needs both the organize ability and the server's unread feature.
                if (abilities.CanOrganize && _store.Features.IsSupported("unread"))
                {
                    ToggleUnreadSelectedAsync();
                    return true;
                }

                return false;
            case MailCommand.Send:
                // Send applies only while a composer is open.
                if (_compose is not null)
                {
                    SendAsync();
                    return true;
                }

                return false;
            case MailCommand.Shortcuts:
                ShowShortcuts();
                return true;
            default:
                return false;
        }
    }
}
