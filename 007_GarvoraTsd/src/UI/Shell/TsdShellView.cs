/*
 * Shows whatever phase the shell controller reports (loading, sign-in, no access, load failure,
 * warehouse picker) and, once Ready, a grid of stacked layers with the home screen at index 0 and
 * operation, panel or scanner screens pushed above it. Controller property changes lead to one of
 * three things: a full phase rebuild, a push or return-home decided by TsdShellStack, or a rebuild
 * of the home content that is coalesced on the dispatcher. Terminal back keys and every in-screen
 * back button go through Back, which pops the stack and the top layer together or calls the host's
 * exit callback. Scan feedback events play through a sound-and-flash player whose settings live in
 * a JSON file.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Scan;
using Garvora.Scan.Feedback;
using Garvora.Scan.Windows.Feedback;
using Garvora.Scan.Windows.Wizard;
using Garvora.Sync;
using Garvora.Tsd.Batches;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.Tasks;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Shell;

/// <summary>Корневой вид mTSD: фаза, главный экран, стек операций, плашки. Вся работа идёт через
/// <see cref="TsdShellController"/>; это только отображение и клавиатура терминала.</summary>
public sealed class TsdShellView : UserControl
{
    private readonly TsdShellController _shell;
    private readonly TsdShellViewOptions _options;
    /// <summary>
    /// Receives the current phase's element; in the Ready phase it holds _layers itself.
    /// </summary>
    private readonly ContentControl _phaseHost;
    /// <summary>
    /// Layer children follow stack order, with home at index 0 while Ready; ShowTopOnly keeps only
    /// the last child visible.
    /// </summary>
    private readonly Grid _layers;
    private readonly ScanFlashOverlay _flash;
    private readonly ScanFeedbackPlayer _player;
    /// <summary>
    /// Tracks the screens pushed above home, one entry per layer above index 0, so Back can pop
    /// both in step.
    /// </summary>
    private readonly TsdShellStack _stack;
    /// <summary>
    /// Read once at construction and rewritten whenever the scanner wizard reports new settings.
    /// </summary>
    private readonly string _feedbackPath;

    /// <summary>
    /// Null outside the Ready phase; a new scaffold is built on each full Ready render.
    /// </summary>
    private ScreenScaffold? _home;
    /// <summary>
    /// Reused across renders; ClearLayers detaches it from the old home so the next scaffold can
    /// host it, since a WPF element has only one logical parent.
    /// </summary>
    private readonly ScrollViewer _homeScroll;
    /// <summary>
    /// Set while a home rebuild is posted, so a burst of property changes in one dispatcher turn
    /// produces only one FillHome.
    /// </summary>
    private bool _homeQueued;
    /// <summary>
    /// The phase the layers were last built for; RenderPhase compares it to tell a catalogue
    /// refresh from a real phase change.
    /// </summary>
    private TsdPhase? _renderedPhase;
    /// <summary>
    /// Created on Loaded and disposed on Unloaded, so loading the view again after an unload builds
    /// a fresh instance.
    /// </summary>
    private TsdTaskLinkEffect? _taskLinks;

    /// <summary>Создаёт вид и сразу подписывается на контроллер.</summary>
    public TsdShellView(TsdShellController shell, TsdShellViewOptions options)
    {
        _phaseHost = new ContentControl { Focusable = false };
        _layers = new Grid();
        _flash = new ScanFlashOverlay();
        _stack = new TsdShellStack();
        _homeScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        _shell = shell;
        _options = options;
        // Without an explicit path, the settings file sits in the runtime layout root.
        _feedbackPath = options.FeedbackPath ?? Path.Combine(shell.Runtime.Layout.Root, "scan-feedback.json");
        _player = new ScanFeedbackPlayer(FeedbackSettings.Load(_feedbackPath), _flash);
        Focusable = true;

        // The flash overlay is the later Grid child, so it draws over whatever the phase host
        // shows.
        Content = new Grid { Children = { _phaseHost, _flash } };
        SetResourceReference(BackgroundProperty, "Garvora.Brand.Bg.Brush");

        _shell.PropertyChanged += OnShellChanged;
        _shell.ScanFeedback += OnFeedback;
        KeyDown += OnKeyDown;

        // On load the phase is rendered again, because it may have changed since construction. The
        // view takes focus so KeyDown reaches it before any child is focused.
        Loaded += async (_, _) =>
        {
            RenderPhase();
            Focus();
            _taskLinks ??= new TsdTaskLinkEffect(_shell);
            // The controller is started first. Task links run only after that, and the
            // null-conditional covers an Unloaded that cleared the field during the await.
            await _shell.StartAsync();
            await (_taskLinks?.RunAsync() ?? Task.CompletedTask);
        };
        Unloaded += (_, _) => { _taskLinks?.Dispose(); _taskLinks = null; };

        // Rendering at construction means the current phase is visible even before Loaded fires.
        RenderPhase();
    }

    /// <summary>Контроллер за этим видом.</summary>
    public TsdShellController Controller => _shell;

    /// <summary>Звуки и вспышка хоста.</summary>
    public ScanFeedbackPlayer Player => _player;

    private void OnShellChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Property names not listed here are ignored. Phase triggers a full render, Screen drives
        // the layer stack, and the rest only alter home content.
        switch (e.PropertyName)
        {
            case nameof(TsdShellController.Phase):
                RenderPhase();
                break;
            case nameof(TsdShellController.Screen):
                OnScreen(_shell.Screen);
                break;
            // These properties only feed home-screen content, so a deferred refill is enough and
            // pushed screens stay untouched.
            case nameof(TsdShellController.Queue):
            case nameof(TsdShellController.Failed):
            case nameof(TsdShellController.Online):
            case nameof(TsdShellController.Notice):
            case nameof(TsdShellController.Menu):
            case nameof(TsdShellController.Meta):
            case nameof(TsdShellController.Sessions):
            case nameof(TsdShellController.Syncing):
            case nameof(TsdShellController.NoOperationsAllowed):
                QueueHome();
                break;
        }
    }

    private void OnFeedback(TsdScanEventClass c)
    {
        // Mapping goes by enum member name, so a controller class with no same-named
        // ScanEventClass member plays nothing.
        if (Enum.TryParse<ScanEventClass>(c.ToString(), out var cls)) _player.Play(cls);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // A child that already handled the key, for example a text box, keeps it.
        if (e.Handled) return;
        // Alt+← приходит системной клавишей.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Escape, Alt+Left and the hardware browser-back key all count as back; Alt+Left needs Alt
        // alone, so Ctrl+Alt+Left is not back.
        bool back = key == Key.Escape
            || (key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt)
            || key == Key.BrowserBack;
        if (!back) return;
        e.Handled = true;
        Back();
    }

    /// <summary>Назад: pop стека или выход. В фазах без экранов — кнопка «назад» сценария.</summary>
    public void Back()
    {
        // Non-Ready phases have no stack, so back there leaves the shell.
        if (_shell.Phase is not TsdPhase.Ready)
        {
            _options.OnExit();
            return;
        }
        // An empty stack means home is on top, and back from home exits as well.
        if (_stack.Top is null)
        {
            _options.OnExit();
            return;
        }
        // The stack entry and the top layer are removed together so the two stay aligned. The
        // popped result is handed to Restore with the controller, and then visibility is
        // recomputed for the new top.
        var prev = _stack.Pop();
        RemoveTopLayer();
        TsdShellStack.Restore(_shell, prev!);
        ShowTopOnly();
    }

    private void RenderPhase()
    {
        var phase = _shell.Phase;
        // A Ready phase with the same warehouse id and scope as the rendered one only refreshes
        // home. For example, Ready(A) followed by Ready(A) with the same scope keeps every open
        // screen, while Ready(B) rebuilds everything.
        if (phase is TsdPhase.Ready ready && _renderedPhase is TsdPhase.Ready prev
            && prev.Warehouse.Id == ready.Warehouse.Id && prev.Scope == ready.Scope)
        {
            // Обновился только каталог (смена времени, новые сессии, статусы) — не пересоздаём экраны.
            QueueHome();
            return;
        }
        // Any other phase change is a full rebuild: the layers, the home scaffold and the stack
        // are discarded first.
        _renderedPhase = phase;
        ClearLayers();
        // Unknown phase types fall back to the loading box. Retry on a failure calls LoadAsync
        // again.
        _phaseHost.Content = phase switch
        {
            TsdPhase.Loading => new LoadingBox(),
            TsdPhase.SignedOut => Message(TsdShellStrings.SignInRequired, TsdShellStrings.Back, _options.OnExit),
            TsdPhase.NoAccess noAccess => NoAccess(noAccess.Code),
            TsdPhase.Failed failed => new ErrorBox
            {
                Message = failed.Offline ? TsdShellStrings.Offline : TsdShellStrings.LoadFailed,
                RetryCommand = new RelayCommand(() => _shell.LoadAsync()),
            },
            TsdPhase.PickWarehouse pick => WarehousePicker(pick.Warehouses),
            TsdPhase.Ready => _layers,
            _ => new LoadingBox(),
        };
        // A fresh home becomes layer 0. OnScreen then pushes the screen the controller already has
        // open, if the stack treats it as new.
        if (phase is TsdPhase.Ready)
        {
            _home = new ScreenScaffold
            {
                BackCommand = new RelayCommand(_options.OnExit),
                Content = _homeScroll,
            };
            AutomationProperty(_home, "tsd-home");
            FillHome();
            _layers.Children.Add(_home);
            OnScreen(_shell.Screen);
        }
    }

    private void QueueHome()
    {
        // Only the first request in a dispatcher turn posts work; later ones return until the
        // posted callback clears the flag.
        if (_homeQueued) return;
        _homeQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _homeQueued = false;
            // The phase may have left Ready, or home may have been torn down, between posting and
            // running.
            if (_shell.Phase is not TsdPhase.Ready || _home is null) return;
            // Перестроить содержимое, не трогая стек.
            bool hadFocus = _home.IsKeyboardFocusWithin;
            FillHome();
            // Перестройка могла унести клавиатуру — возвращаем её виду.
            if (hadFocus && !_home.IsKeyboardFocusWithin) Focus();
        });
    }

    private void OnScreen(TsdScreen screen)
    {
        if (_shell.Phase is not TsdPhase.Ready) return;
        // The stack decides whether the screen is new (Push) or returns home
        // (Home). Other results need no layer changes.
        switch (_stack.OnScreen(screen))
        {
            case TsdStackChange.Push:
                _layers.Children.Add(CreateScreen(screen));
                ShowTopOnly();
                break;
            case TsdStackChange.Home:
                // Home drops every layer above home. Focus returns to the view so terminal
                // keys keep working after the focused element is removed.
                ClearLayers(keepHome: true);
                ShowTopOnly();
                Focus();
                break;
        }
    }

    private void ClearLayers(bool keepHome = false)
    {
        // With keepHome and an existing home, layer 0 survives. For example, [home, op, panel]
        // becomes [home] after two removals; without keepHome everything is removed.
        while (_layers.Children.Count > (keepHome && _home is not null ? 1 : 0))
        {
            _layers.Children.RemoveAt(_layers.Children.Count - 1);
        }
        // A full clear also frees the shared scroll viewer from the old scaffold and empties the
        // stack, so a new Ready render starts from zero.
        if (!keepHome)
        {
            _layers.Children.Clear();
            if (_home is not null) _home.Content = null;
            _home = null;
            while (_stack.Top is not null) _stack.Pop();
        }
    }

    private void RemoveTopLayer()
    {
        // Layer 0 is never removed here, so an extra Back cannot strip home away.
        if (_layers.Children.Count > 1) _layers.Children.RemoveAt(_layers.Children.Count - 1);
    }

    private void ShowTopOnly()
    {
        // Lower layers are collapsed, not removed, so their elements and state survive until they
        // are popped.
        for (int i = 0; i < _layers.Children.Count; i++)
        {
            _layers.Children[i].Visibility = i == _layers.Children.Count - 1
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Every failure path returns an "unavailable" screen instead of throwing, so one layer is
    /// always pushed for each Push result.
    /// </summary>
    private FrameworkElement CreateScreen(TsdScreen screen)
    {
        try
        {
            switch (screen)
            {
                // The when-clause requires a registry entry for the kind. A kind with no entry
                // falls through to the unavailable screen, and so does a null context.
                case TsdScreen.Operation op when _shell.Registry[op.Kind] is { } entry:
                    {
                        var ctx = _shell.Context(op.Kind, op.SessionId);
                        if (ctx is not null) return AsElement(entry.Create(ctx), TsdShellText.OpKey(op.Kind));
                        break;
                    }
                // Panels are looked up by id; a missing panel or a null context ends on the
                // unavailable screen with the shell title.
                case TsdScreen.Panel panel when _shell.Registry.Panel(panel.Id) is { } entry:
                    {
                        var ctx = _shell.Context(TsdOperationKind.PriceCheck); // panels carry the placeholder kind, as OperationRegistry.RegisterPanel does
                        if (ctx is not null) return AsElement(entry.Create(ctx), panel.Id);
                        break;
                    }
                // The scanner check is built by the view itself, not by the registry.
                case TsdScreen.ScannerCheck:
                    return ScannerSetup();
            }
            // The title names the operation when there is one and is the shell title otherwise.
            return Unavailable(screen is TsdScreen.Operation op2
                ? TsdShellStrings.Table[TsdShellText.OpKey(op2.Kind)] : TsdShellStrings.Title);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Плагин с ошибкой — не взрыв экрана, а экран «недоступно» с причиной.
            Trace.TraceError($"tsd: экран {screen} не создан: {ex}");
            // OutOfMemoryException is left to propagate; any other plugin exception is traced and
            // becomes the same unavailable screen.
            return Unavailable(screen is TsdScreen.Operation op ? TsdShellStrings.Table[TsdShellText.OpKey(op.Kind)] : TsdShellStrings.Title);
        }
    }

    /// <summary>
    /// A plugin returning a scaffold is used as is. A plain element is wrapped in a header-less
    /// scaffold. Any other object becomes an unavailable screen titled by the string-table entry
    /// for the key, or the shell title when that entry is null or empty.
    /// </summary>
    private FrameworkElement AsElement(object ui, string title) =>
        ui is ScreenScaffold scaffold ? scaffold
        : ui is FrameworkElement fe ? new ScreenScaffold { ShowHeader = false, Content = fe }
        : Unavailable(TsdShellStrings.Table[title] is { Length: > 0 } placeholder ? placeholder : TsdShellStrings.Title);

    /// <summary>
    /// Both the action button and the header back call Back, which pops this very layer.
    /// </summary>
    private FrameworkElement Unavailable(string title)
    {
        var box = new EmptyState
        {
            Glyph = "\uE7BA",
            Title = title,
            Message = TsdShellStrings.ReasonNotInstalled,
            ActionText = TsdShellStrings.Back,
            ActionCommand = new RelayCommand(Back),
        };
        return new ScreenScaffold
        {
            Title = title,
            BackCommand = new RelayCommand(Back),
            Content = TsdUx.Group("tsd-unavailable", box, TsdShellStrings.ReasonNotInstalled),
        };
    }

    /// <summary>
    /// The wizard edits the player's live settings. Its code options come from the meta settings,
    /// or from null when no meta is loaded yet.
    /// </summary>
    private FrameworkElement ScannerSetup()
    {
        var wizard = new ScannerCheckView
        {
            Hub = _shell.Hub,
            Settings = _player.Settings,
            Options = CodeResolver.OptionsFor(_shell.Meta?.Settings, null),
        };
        // New settings take effect in the player first. A failed save (IO or access error) is
        // ignored, so the change lasts for this run even if the file cannot be written.
        wizard.SettingsChanged += s =>
        {
            _player.Settings = s;
            try { s.Save(_feedbackPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        };
        // Finishing the wizard pops its layer just like pressing back.
        wizard.Done += _ => Back();
        // Without a printer panel the event stays unsubscribed, so the wizard has no handler to
        // call.
        if (_shell.HasPanel("printer"))
        {
            // Плагин печати мог не загрузиться — тогда и кнопки нет.
            wizard.PrinterSetupRequested += (_, _) => _shell.OpenPanel("printer");
        }
        var scaffold = new ScreenScaffold
        {
            Title = TsdShellStrings.Scanner,
            BackCommand = new RelayCommand(Back),
            Content = new ScrollViewer
            {
                Content = wizard, Padding = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
        return TsdUx.Group("tsd-scanner-setup", scaffold, TsdShellStrings.Scanner);
    }

    /// <summary>
    /// Used for the signed-out phase: a centred text and one primary button wired to the given
    /// action.
    /// </summary>
    private static FrameworkElement Message(string text, string button, Action onClick)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
        };
        var label = TsdUx.Text(text, "Garvora.Text.Body", null, false, true);
        label.TextAlignment = TextAlignment.Center;
        panel.Children.Add(label);
        var btn = TsdUx.Button(button, testId: null, onClick: onClick, kind: ButtonKind.Primary);
        btn.Margin = new Thickness(0, 16, 0, 0);
        btn.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(btn);
        return panel;
    }

    private FrameworkElement NoAccess(string code)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
            MaxWidth = 520,
        };
        panel.Children.Add(new GarvoraIcon
        {
            Glyph = "\uE7B8", FontSize = 48, HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.5,
        });
        // Only the code "no_warehouses" gets its own title; any other code shows the general
        // no-access text.
        var title = TsdUx.Text(code == "no_warehouses"
            ? TsdShellStrings.NoWarehouses : TsdShellStrings.NoAccess, "Garvora.Text.Title", null, true, true);
        title.TextAlignment = TextAlignment.Center;
        title.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(title);
        var hint = TsdUx.Muted(TsdShellStrings.NoAccessHint);
        hint.TextAlignment = TextAlignment.Center;
        hint.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(hint);
        var back = TsdUx.Button(TsdShellStrings.Back, testId: "tsd-no-access-back", onClick: _options.OnExit);
        var retry = TsdUx.Button(TsdShellStrings.Retry, testId: "tsd-no-access-retry", onClick: () => _shell.LoadAsync(),
            kind: ButtonKind.Primary);
        retry.Margin = new Thickness(12, 0, 0, 0);
        var buttons = TsdUx.Row(back, retry);
        buttons.HorizontalAlignment = HorizontalAlignment.Center;
        buttons.Margin = new Thickness(0, 20, 0, 0);
        panel.Children.Add(buttons);
        // The group's accessible name reuses the title text chosen above.
        return TsdUx.Group("tsd-no-access", panel, title.Text);
    }

    private FrameworkElement WarehousePicker(IReadOnlyList<TsdWarehouse> list)
    {
        var stack = new StackPanel { Margin = new Thickness(12) };
        foreach (var w in list)
        {
            // A warehouse without a name is labelled by its id, and that label is also the
            // button's accessible name.
            string label = w.Name ?? w.Id;
            var content = new DockPanel();
            var icon = new GarvoraIcon { Glyph = "\uE7B8", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(icon, Dock.Left);
            content.Children.Add(icon);
            // The primary-warehouse chip is docked right before the text is added. The text, added
            // last, fills the remaining width because DockPanel's last child fills by default.
            if (w.Primary)
            {
                var chip = new StatusChip
                {
                    Label = TsdShellStrings.PrimaryWarehouse, Tone = StatusTone.Accent,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(chip, Dock.Right);
                content.Children.Add(chip);
            }
            content.Children.Add(TsdUx.Text(label, "Garvora.Text.Body", null, false, true));
            // Choosing a card hands that warehouse to the controller; the resulting phase change
            // re-renders the view.
            var button = TsdUx.CardButton(content, $"tsd-warehouse-{w.Id}", label, () => _shell.PickWarehouseAsync(w));
            button.Margin = new Thickness(0, 0, 0, 8);
            button.MinHeight = 48;
            stack.Children.Add(button);
        }
        return new ScreenScaffold
        {
            Title = TsdShellStrings.PickWarehouse,
            BackCommand = new RelayCommand(_options.OnExit),
            Content = new ScrollViewer
            {
                Content = TsdUx.Group("tsd-warehouse-list", stack, TsdShellStrings.PickWarehouse),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
    }

    /// <summary>
    /// Builds a new home content tree from the controller's current state on every call and swaps
    /// it into the existing scaffold. The layers above home are left alone.
    /// </summary>
    private void FillHome()
    {
        // Outside Ready there is no home scaffold to fill.
        if (_home is null) return;
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(TsdUx.IconButton(
            "\uE7B8", TsdShellStrings.ChangeWarehouse, "tsd-warehouse-picker", () => _shell.ChangeWarehouseAsync()));
        actions.Children.Add(TsdUx.IconButton(
            "\uE8FE", TsdShellStrings.Scanner, "tsd-open-scanner-setup", _shell.OpenScannerCheck));
        // The printer action appears only when the printer panel is registered.
        if (_shell.HasPanel("printer"))
        {
            // Печати нет на терминале без плагина — пункт не обещаем.
            actions.Children.Add(TsdUx.IconButton(
                "\uE749", PrintStrings.Title, "tsd-open-printer", () => _shell.OpenPanel("printer")));
        }
        actions.Children.Add(TsdUx.IconButton("\uE72C", TsdShellStrings.Retry, "tsd-refresh", () => _shell.RetryAsync()));

        var host = new StackPanel { Margin = new Thickness(16, 8, 16, 24) };
        host.Children.Add(SyncBanner());
        if (_shell.Notice is { } notice) host.Children.Add(NoticeLine(notice));

        var scan = TsdUx.Button(
            $"📷  {TsdShellStrings.ScanJoin}", testId: "tsd-scan-join",
            onClick: OpenJoinCamera);
        // Нейтральная, не Primary: скан ссылки сессии — редкий случай, он не должен спорить
        // за главное действие с экранами задач.
        scan.HorizontalContentAlignment = HorizontalAlignment.Left;
        var actionsRow = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        scan.Margin = new Thickness(0, 0, 8, 8);
        actionsRow.Children.Add(scan);
        // The tasks button likewise depends on a registered tasks panel.
        if (_shell.HasPanel("tasks"))
        {
            var tasks = TsdUx.Button(TsdShellStrings.Tasks, testId: "tsd-open-tasks", onClick: () => _shell.OpenPanel("tasks"));
            tasks.Margin = new Thickness(0, 0, 8, 8);
            actionsRow.Children.Add(tasks);
        }
        host.Children.Add(actionsRow);

        // The expiry banner is optional and may be null for several reasons; see ExpiryBanner.
        if (ExpiryBanner() is { } expiry) host.Children.Add(expiry);
        // This notice is added above the operations grid, and the grid below is still built from
        // Menu.
        if (_shell.NoOperationsAllowed)
        {
            // Нет прав ни на одну операцию — не список дыр, а одна понятная табличка.
            host.Children.Add(TsdUx.Group("tsd-no-access", TsdUx.Column(6,
                TsdUx.Text(TsdShellStrings.NoAccess, "Garvora.Text.Title", null, true, true),
                TsdUx.Muted(TsdShellStrings.NoAccessHint)), TsdShellStrings.NoAccess));
        }

        host.Children.Add(SectionTitle(TsdShellStrings.Operations));
        // Tiles flow into two equal columns in menu order.
        var grid = new UniformGrid { Columns = 2 };
        foreach (var item in _shell.Menu) grid.Children.Add(OperationTile(item));
        host.Children.Add(grid);

        host.Children.Add(SectionTitle(TsdShellStrings.Sessions));
        var sessions = new StackPanel();
        // An empty session list shows a placeholder, and the loop below then adds nothing.
        if (_shell.Sessions.Count == 0)
        {
            sessions.Children.Add(TsdUx.Muted(TsdShellStrings.NoSessions));
        }
        foreach (var row in _shell.Sessions) sessions.Children.Add(SessionRow(row));
        host.Children.Add(TsdUx.Group("tsd-my-sessions", sessions, TsdShellStrings.Sessions));

        // Title, actions and content are set last, so the scaffold shows the complete new tree in
        // one pass.
        _home.Title = _shell.Warehouse?.Name ?? TsdShellStrings.Title;
        _home.Actions = actions;
        _homeScroll.Content = host;
    }

    private static void AutomationProperty(FrameworkElement e, string id) =>
        AutomationProperties.SetAutomationId(e, id);

    private static TextBlock SectionTitle(string text)
    {
        var title = TsdUx.Section(text);
        title.Margin = new Thickness(0, 16, 0, 8);
        return title;
    }

    private FrameworkElement SyncBanner()
    {
        var box = new StackPanel();
        // "Syncing" takes priority. Otherwise the meta's sync time in Unix milliseconds is shown
        // as a local short time ("t") in the current culture, and without meta the never-synced
        // text is shown.
        string summary = _shell.Syncing ? TsdShellStrings.Syncing
            : _shell.Meta is { } m
                ? TsdShellStrings.SyncedAt(DateTimeOffset.FromUnixTimeMilliseconds(m.SyncedAtMs).ToLocalTime()
                    .ToString("t", System.Globalization.CultureInfo.CurrentCulture))
            : TsdShellStrings.SyncNever;
        box.Children.Add(TsdUx.Muted(summary));

        var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var q = _shell.Queue;
        // Chips appear in a fixed order: offline, auth required, waiting count, and then failed
        // items.
        if (!_shell.Online) AddChip(TsdShellStrings.Offline, StatusTone.Warning);
        if (q.AuthRequired) AddChip(TsdShellStrings.AuthRequired, StatusTone.Danger);
        if (q.Waiting > 0) AddChip(TsdShellStrings.QueueWaiting(q.Waiting), StatusTone.Accent);
        // Failed items are a focusable card button that opens the failed-queue dialog, not a plain
        // chip.
        if (_shell.Failed.Count > 0)
        {
            // Семантическая кнопка, не чип: чип не получает Tab и вслепую недостижим.
            var failed = TsdUx.CardButton(new StatusChip
            {
                Label = TsdShellStrings.QueueFailed(_shell.Failed.Count), Tone = StatusTone.Danger,
            }, "tsd-queue-failed", TsdShellStrings.QueueFailed(_shell.Failed.Count),
                ShowFailed);
            failed.Margin = new Thickness(0, 0, 6, 4);
            chips.Children.Add(failed);
        }
        // The chip row is attached only when at least one chip or button was added.
        if (chips.Children.Count > 0) box.Children.Add(chips);
        return TsdUx.Group("tsd-sync-status", box, summary);

        void AddChip(string label, StatusTone tone, string? id = null)
        {
            var chip = new StatusChip { Label = label, Tone = tone, Margin = new Thickness(0, 0, 6, 4) };
            if (id is not null) chip.TestId(id);
            chips.Children.Add(chip);
        }
    }

    private FrameworkElement NoticeLine(TsdShellNotice n)
    {
        string key = TsdShellText.NoticeKey(n.Kind);
        // An unknown-code notice formats its argument, with null treated as empty; every other
        // kind is looked up in the string table by its notice key.
        string text = n.Kind == TsdShellNoticeKind.UnknownCode
            ? TsdShellStrings.UnknownCode(n.Arg ?? "") : TsdShellStrings.Table[key];
        var close = TsdUx.IconButton("\uE711", TsdShellStrings.Back, "tsd-notice-dismiss", _shell.DismissNotice);
        var row = TsdUx.Split(TsdUx.Text(text, "Garvora.Text.Body", DangerBrush(), false, true), close);
        row.Margin = new Thickness(0, 8, 0, 0);
        return TsdUx.Group("tsd-notice", row, text);
    }

    /// <summary>
    /// Prefers the theme's danger brush and falls back to a fixed colour when the resource is not
    /// found.
    /// </summary>
    private Brush DangerBrush() =>
        TryFindResource("Garvora.Brand.Danger.Brush") as Brush ?? TsdUx.Rgb(0xDC2626);

    /// <summary>Плашка сроков на «Главной»: карточка из слота, иначе запасная плашка по партиям.</summary>
    private FrameworkElement? ExpiryBanner()
    {
        // The banner needs both the expiry panel and a context; otherwise there is none.
        if (!_shell.HasPanel("expiry")) return null;
        var ctx = _shell.Context(TsdOperationKind.PriceCheck); // panels carry the placeholder kind, as OperationRegistry.RegisterPanel does
        if (ctx is null) return null;
        // Slot entries are tried in order. The first one that does not throw decides the result:
        // an element is returned, and any other result yields no banner with no fallback.
        foreach (var entry in _shell.Registry.Slot("home.expiry"))
        {
            try
            {
                if (entry.Create(ctx, null) is FrameworkElement home)
                {
                    home.Margin = new Thickness(0, 8, 0, 0);
                    return home;
                }
                return null;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A throwing entry is traced and the next entry is tried. If every entry throws,
                // or the slot is empty, the fallback below is used.
                Trace.TraceError($"tsd: плашка сроков: {ex}");
            }
        }
        // Карточки нет — запасная плашка, только пока в склад выгружаются партии со сроками.
        if (!HasLots(_shell.Meta?.LotsJson)) return null;
        var counts = ExpiryController.HomeCounts(_shell.Meta?.LotsJson);
        if (counts is null) return null;
        // The counts line turns danger-coloured only when at least one lot is already expired.
        var line = TsdUx.Text(BatchesStrings.HomeCounts(counts.Expired, counts.Today, counts.Soon),
            "Garvora.Text.Caption", counts.Expired > 0 ? DangerBrush() : null, false, true);
        AutomationProperties.SetAutomationId(line, "tsd-expiry-counts");
        var body = TsdUx.Column(2, TsdUx.Text(BatchesStrings.HomeTitle, "Garvora.Text.Body", null, true, true), line);
        var tile = TsdUx.CardButton(body, "tsd-open-expiry", BatchesStrings.HomeTitle,
            () => _shell.OpenPanel("expiry"));
        tile.Margin = new Thickness(0, 8, 0, 0);
        return tile;
    }

    /// <summary>
    /// True only for a JSON array with elements or an object with properties. For example, "[]" and
    /// "{}" give false, "[{…}]" gives true, and a scalar or malformed text gives false.
    /// </summary>
    private static bool HasLots(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var node = JsonNode.Parse(json);
            // JsonNode.Parse returns null for the literal null, which matches neither pattern and
            // so gives false.
            return node is JsonArray a ? a.Count > 0 : node is JsonObject o && o.Count > 0;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// A tile for one menu item; its label is the operation's string-table name.
    /// </summary>
    private FrameworkElement OperationTile(TsdMenu.Item item)
    {
        string letter = TsdShellStrings.Table[TsdShellText.OpKey(item.Kind)];
        var content = new StackPanel();
        var title = TsdUx.Text(letter, "Garvora.Text.Body", null, true, true);
        content.Children.Add(title);
        var automationName = letter;     // запрещена/недоступна — НЕ только серым цветом
        // A block reason is shown as a caption and appended to the accessible name, for example
        // "Name. reason", so the state is not carried by dimming alone.
        if (item.Blocked is { } reason)
        {
            string label = TsdShellStrings.Table[TsdShellText.ReasonKey(reason)];
            var caption = TsdUx.Caption(label);
            caption.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(caption);
            automationName = letter + ". " + label;
        }
        // The test id uses the kind's Wire form, and the click opens the operation through the
        // controller.
        var tile = TsdUx.CardButton(content, $"tsd-op-{TsdOperationKinds.Wire(item.Kind)}",
            automationName, () => _shell.OpenOperation(item.Kind));
        tile.MinHeight = 76;
        // Disabled tiles cannot be clicked and are dimmed to 0.55 opacity.
        tile.IsEnabled = item.Enabled;
        tile.Opacity = item.Enabled ? 1 : 0.55;
        tile.Margin = new Thickness(0, 0, 8, 8);
        return tile;
    }

    /// <summary>
    /// A session row: a card button when the session can be opened, otherwise a plain group with
    /// the same test id.
    /// </summary>
    private FrameworkElement SessionRow(TsdLocalSession row)
    {
        // Whether a session can be opened is decided by TsdShellText.Openable against the current
        // registry.
        bool openable = TsdShellText.Openable(row, _shell.Registry);
        // A recognised kind shows its localised name; otherwise the raw Kind string is shown.
        string letter = row.KindValue is { } kind ? TsdShellStrings.Table[TsdShellText.OpKey(kind)] : row.Kind;
        string head = letter + " · " + DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAtMs)
            .ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        // Meta parts are the status, then the line count when known, then the "mine" mark, joined
        // with " · ".
        var meta = new List<string> { TsdShellStrings.Table[TsdShellText.StatusKey(row.StatusValue)] };
        if (row.LinesCount is { } lines) meta.Add(TsdShellStrings.LinesCount(lines));
        if (row.Mine) meta.Add(TsdShellStrings.Mine);
        var content = TsdUx.Column(2, TsdUx.Text(head, "Garvora.Text.Body", null, false, true),
            TsdUx.Caption(string.Join(" · ", meta)));
        // An empty Border fills the hint slot for locked rows, so Split always gets two children.
        var hint = openable
            ? TsdUx.Text(TsdShellStrings.ContinueSession, "Garvora.Text.Body",
                TryFindResource("Garvora.Brand.Brand.Brush") as Brush, false, true)
            : (FrameworkElement)new Border();
        var split = TsdUx.Split(content, hint);
        // A row that cannot be opened gets no button role, so it is not announced as actionable.
        if (!openable)
        {
            // Не открывается: группа без кнопки, не фальшивая кнопка.
            var locked = TsdUx.Group($"tsd-session-row-{row.Id}", split, letter);
            locked.Margin = new Thickness(0, 0, 0, 6);
            return locked;
        }
        var tileOpen = TsdUx.CardButton(split, $"tsd-session-row-{row.Id}",
            letter + " · " + TsdShellStrings.ContinueSession, () => _shell.ContinueSession(row));
        tileOpen.Margin = new Thickness(0, 0, 0, 6);
        return tileOpen;
    }

    /// <summary>
    /// async void because it is started from a button click; the dialog lists the controller's
    /// current failed queue.
    /// </summary>
    private async void ShowFailed()
    {
        var list = new StackPanel { MinWidth = 360 };
        var dialog = new GarvoraDialog
        {
            Title = TsdShellStrings.QueueTitle,
            PrimaryText = TsdShellStrings.Back,
            ShowSecondary = false,
        };
        // The list is filled once before showing, and FillList runs again after each
        // acknowledgement.
        FillList();
        dialog.Content = TsdUx.Group("tsd-queue-list", new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 420,
        }, TsdShellStrings.QueueTitle);
        // Rebuilds every row from the controller's Failed list. Quarantined items get an empty
        // placeholder instead of an acknowledge button.
        void FillList()
        {
            list.Children.Clear();
            foreach (var item in _shell.Failed)
            {
                var row = TsdUx.Split(TsdUx.Column(2,
                    TsdUx.Text(item.Label.Length > 0 ? item.Label : item.Type, "Garvora.Text.Body", null, false, true),
                    TsdUx.Text(TsdShellStrings.CodeText(item.Reason ?? ""), "Garvora.Text.Caption",
                        DangerBrush(), false, true)),
                    item.Kind == SyncQueueKind.Quarantined
                        ? (UIElement)new Border()
                        : TsdUx.Button(TsdShellStrings.QueueAck, testId: $"tsd-queue-ack-{item.OperationId}", onClick: async () =>
                        {
                            // Acknowledging waits for the controller, then redraws the list, and
                            // closes the dialog once nothing is left.
                            await _shell.AcknowledgeAsync(item);
                            FillList();
                            if (_shell.Failed.Count == 0) dialog.RequestClose(true);
                        }));
                row.Margin = new Thickness(0, 4, 0, 4);
                list.Children.Add(row);
            }
        }
        // The dialog is anchored to home when one exists, and to the view otherwise.
        DependencyObject host = (DependencyObject?)_home ?? this;
        await GarvoraDialogs.ShowAsync(host, dialog);
    }

    /// <summary>
    /// Opens a QR-only camera in a dialog; the view itself never reads the scanned value, and the
    /// camera is given the shell's hub.
    /// </summary>
    private async void OpenJoinCamera()
    {
        var camera = new Garvora.Scan.Windows.Camera.CameraScannerView
        {
            Hub = _shell.Hub,
            DeviceId = _shell.Runtime.StationId,
            ShowModePicker = false,
            Height = 320,
            MinWidth = 420,
        };
        // The mode is fixed to QR, and the mode picker is hidden so it cannot be changed.
        camera.Mode = Garvora.Scan.Camera.CameraScanMode.Qr;
        var dialog = new GarvoraDialog { Title = TsdShellStrings.ScanJoin, ShowSecondary = false, Content = camera,
            PrimaryText = TsdShellStrings.Back };
        // The first scan closes the dialog.
        camera.Scanned += _ => dialog.RequestClose(true);
        DependencyObject host = (DependencyObject?)_home ?? this;
        await GarvoraDialogs.ShowAsync(host, dialog);
        // The camera is stopped after the dialog closes, whether a scan or the back button closed
        // it.
        await camera.StopAsync();
    }
}
