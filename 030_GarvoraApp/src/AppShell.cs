using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Auth;
using Garvora.Auth.Account;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.Auth.UI.Account;
using Garvora.Auth.UI.Strings;
using Garvora.App.Business;
using Garvora.App.Pos;
using Garvora.Business.Account;
using Garvora.Business.Common;
using Garvora.Business.Data;
using Garvora.Business.Locations;
using Garvora.Business.Menu;
using Garvora.Business.Voice;
using Garvora.Business.Yc;
using Garvora.Core.Config;
using Garvora.Core.Update;
using Garvora.Core.Platform;
using CourierVoiceContext = Garvora.Courier.Core.CourierVoiceContext;
using CourierVoiceHandler = Garvora.Courier.Core.CourierVoiceHandler;
using Garvora.Delivery.Windows.Shell;
using Garvora.Mail.Api;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Screens;
using Garvora.Scan.Windows.Hid;
using Garvora.Tsd;
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Shell;
using Garvora.Sync;
using Garvora.UI.Localization;
using Garvora.Voice;
using Garvora.Voice.Windows;
using Garvora.Voice.Windows.Ui;
using Garvora.UI.Controls;
using System.Windows.Threading;

namespace Garvora.App;

/// <summary>
/// The main window. Without a session it shows the owner's sign-in; with one, the mode picker with
/// one card per mode whose part is in the build and the account card under them. Picking a card
/// creates that mode's real classes and shows its view in a <see cref="ScreenScaffold"/>, whose Back
/// returns to the picker. Once signed in, the voice assistant's microphone overlays every page and its
/// hotkeys work on the window. Signing out, a deleted, revoked or dormant session or a switched
/// account closes the mode and the assistant and starts the window over (the sign-in without a session). An update found by the
/// update channel is offered above the pages while no mode is open.
/// </summary>
public sealed class AppShell
{
    private const string AppName = "Garvora";
    private static readonly RoutedCommand Back = new();
    private readonly AppDataLayout _layout;
    private readonly AuthServices _auth;
    private readonly AccountLifecycle _lifecycle;
    private readonly HttpClient _http = new();
    private readonly ContentControl _page = new();
    private readonly DockPanel _frame = new();
    private readonly UpdateController _update;
    private readonly TextBlock _updateText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private readonly Border _updateBar = new() { Padding = new Thickness(12, 6, 12, 6), Visibility = Visibility.Collapsed };
    private SignInFlow? _signIn;
    private IDisposable? _running;
    private SyncRuntime? _sync;
    private VoiceSession? _voice;
    private VoiceSession? _courierVoice;
    private Task? _assistant;
    private MailStore? _mail;
    private VoiceHotkeys? _hotkeys;
    private BusinessEnv? _businessEnv;
    private RepositoryVoiceHost? _voiceHost;
    private CourierConsoleView? _courier;
    private List<string>? _courierLink;
    private AppNotifications? _notifications;
    private Action<Garvora.Voice.AnswerLinkItem>? _answerLinks;

    public Window Window { get; } = new() { Title = AppName, Width = 1100, Height = 760 };

    public AppShell(AppDataLayout layout, AuthServices auth, UpdateController update)
    {
        _layout = layout;
        _auth = auth;
        _update = update;
        _lifecycle = new AccountLifecycle(auth, auth.Secrets, () => auth.Gateway.SignOutAsync());
        _frame.Children.Add(UpdateBar());
        _frame.Children.Add(_page);
        Window.Content = _frame;
        Window.CommandBindings.Add(new CommandBinding(Back, (_, _) => ShowPicker()));
        Window.Closed += async (_, _) =>
        {
            await CloseSessionAsync();
            // The warehouse terminal's runtime is process-wide: it outlives a session and is released at exit.
            TsdRuntime.Current?.Dispose();
        };
        auth.Sessions.SessionCleared += SessionChanged;
        auth.Sessions.SessionDormant += SessionChanged;
        auth.Sessions.AccountSwitched += SessionChanged;
        auth.Sessions.SessionRevoked += _ => SessionChanged();
        Window.Loaded += async (_, _) =>
        {
            if (await auth.Sessions.IsSignedInAsync()) await SignedInAsync();
            else if (!await OpenStationTillAsync()) ShowSignIn();
        };
    }

    /// <summary>Arguments from the command line or a second start: a social sign-in callback, or a
    /// courier deep link (<c>garvora-courier://…</c>), which opens the courier mode at its order.</summary>
    public void Activated(IEnumerable<string> args)
    {
        var list = args.ToList();
        if (_courier is not null)
        {
            _courier.OnLaunchArgs(list);
            return;
        }
        foreach (var url in list.Where(_auth.Social.IsCallback))
            _ = _signIn?.CompleteSocialAsync(url);
        if (!CourierConsoleView.IsLaunchLink(list)) return;
        _courierLink = list;
        if (_sync is not null) _ = OpenCourierLinkAsync();
    }

    private void ShowSignIn(string? why = null)
    {
        _signIn = new SignInFlow(new AuthServicesSignInBackend(_auth), SignInOptions.Owner);
        var view = new OwnerSignInView(_signIn, _lifecycle.CreateOwnerSignup(OwnerProducts.Business, "windows"), AppName);
        view.Ready += async (_, _) => await SignedInAsync();
        if (why is null)
        {
            _page.Content = view;
            return;
        }
        var error = new ErrorBox { Message = why };
        DockPanel.SetDock(error, Dock.Top);
        _page.Content = new DockPanel { Children = { error, view } };
    }

    private async Task SignedInAsync()
    {
        ShowPicker();
        _assistant = StartAssistantAsync();
        // A failed start leaves the modes open without the assistant (their cards wait for this start).
        try { await _assistant; }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine("assistant: " + ex.Message); }
        // The notifications are composed whatever the assistant's start did; a failed start leaves the modes open without them.
        try { _notifications ??= AppStartParts.Notifications(_auth, _layout, _http, typeof(AppShell).Assembly.GetName().Version?.ToString() ?? "0", () => _mail ??= NewMailStore()); }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine("notifications: " + ex.Message); }
        if (_courierLink is not null) await OpenCourierLinkAsync();
    }

    /// <summary>
    /// The voice and text assistant over the back office's menu and venues: its journal, the
    /// back-office environment, the admin voice adapter, and the overlay with its hotkeys.
    /// </summary>
    private async Task StartAssistantAsync()
    {
        if (_voice is not null) return;
        var host = await StartModesAsync();
        var context = new AdminVoiceContext(host);
        _voice = WindowsVoice.Create(context, new AdminVoiceHandler(host), _auth.Sessions, _http);
        _voice.InputFormsEnabled = WindowsVoice.InputFormsFlag();
        _answerLinks = context.AnswerLinks()
            ? AppStartParts.AnswerLinkOpener(() => context.BrandAdminWebBase() ?? _auth.Sessions.Brand.AdminWebBase, context.Locale) : null;
        ShowAssistant(_voice);
    }

    /// <summary>What the courier, the till and the back office run over: the sync runtime, the back office's
    /// BusinessEnv and voice host. Made by the assistant's start; a card makes them when that start failed before.</summary>
    private async Task<RepositoryVoiceHost> StartModesAsync()
    {
        if (_voiceHost is { } made) return made;
        // On the Yc circuit a dish-state signal is committed to the stored YC document (YcSignalApplier over the
        // back office's host seams) instead of being uploaded.
        var storage = new YcSignalStorage(_auth.Storage, () => _auth.Sessions.Brand.Circuit == BrandCircuit.Yc,
            () => _auth.Sessions.Brand.DataBucket, () => new YcSignalApplier(new BusinessHostApis(_businessEnv!)));
        _sync ??= new SyncRuntime("business", _layout, storage, _auth.Sessions, http: _http);
        await _sync.StartAsync();
        var env = new BusinessEnv(_auth.Sessions, _auth.Storage, _sync.Signals,
            new SessionBusinessTransport(_auth.Http, _auth.Sessions.Storage));
        var host = new RepositoryVoiceHost(new MenuRepository(env), new LocationsRepository(env), GarvoraLanguage.Current);
        host.RefreshMenu();
        host.RefreshLocations();
        host.Navigated += tab => Window.Dispatcher.BeginInvoke(async () => await NavigatedAsync(tab));
        _businessEnv = env;
        return _voiceHost = host;
    }

    /// <summary>The assistant's overlay and hotkeys over <paramref name="voice"/>.</summary>
    private void ShowAssistant(VoiceSession voice)
    {
        _hotkeys?.Dispose();
        Window.Content = new VoiceAssistantView(voice, Detached(), openLink: voice == _voice ? _answerLinks : null);
        _hotkeys = new VoiceHotkeys(Window, voice, () => VoiceKeyBindings.Defaults, () => true,
            priority: MediaButtonArbiter.PriorityConversation);
    }

    /// <summary>The pages' frame taken out of the window or of the assistant's overlay that holds it.</summary>
    private DockPanel Detached()
    {
        if (Window.Content is Panel overlay) overlay.Children.Remove(_frame);
        Window.Content = null;
        return _frame;
    }

    /// <summary>The assistant switched to a back-office tab: where another page shows, the back office opens on it
    /// (once open, the back office follows the assistant's tabs itself).</summary>
    private async Task NavigatedAsync(VoiceTab tab)
    {
        if (_running is BusinessMode or Both || _voiceHost is null) return;
        ShowPicker();
        // A back office that can't open says why in its place, as its card does.
        if (await ShowModeAsync("Back office", OpenBusinessAsync)) _voiceHost.Navigate(tab);
    }

    /// <summary>The courier's own voice (its context and handler over the open console's controller) answers while
    /// the courier mode is open; the back office's answers again when it closes.</summary>
    private void UseCourierVoice(CourierConsoleView? courier)
    {
        if (_courierVoice is { } old) _ = old.DisposeAsync();
        _courierVoice = null;
        if (_voice is null) return;
        if (courier is not null)
        {
            _courierVoice = WindowsVoice.Create(new CourierVoiceContext(() => GarvoraLanguage.Current),
                new CourierVoiceHandler(courier.Controller), _auth.Sessions, _http);
            ShowAssistant(_courierVoice);
        }
        else ShowAssistant(_voice);
    }

    /// <summary>The session ended or changed hands: the mode and the assistant close, and the window
    /// starts over as on a cold start (the sign-in without a session).</summary>
    private void SessionChanged() => Window.Dispatcher.BeginInvoke(async () =>
    {
        await CloseSessionAsync();
        // The next account must not see this one's mail: the mail cache and temp files go with the session.
        (_mail ?? NewMailStore()).SignOut();
        _mail = null;
        Window.Content = Detached();
        if (await _auth.Sessions.IsSignedInAsync()) await SignedInAsync();
        else if (!await OpenStationTillAsync()) ShowSignIn();
    });

    /// <summary>A dormant account whose till station is usable: the till opens from the start, on its operator pick
    /// and PIN pad (<see cref="PosMode.OpenStationAsync"/>); signing in with the venue's account leaves it.</summary>
    private async Task<bool> OpenStationTillAsync()
    {
        PosMode? till;
        // A station whose till can't start says why above the sign-in.
        try { till = await PosMode.OpenStationAsync(_auth, _layout); }
        catch (Exception ex)
        {
            ShowSignIn(ex.Message);
            return true;
        }
        if (till is null) return false;
        _running = till;
        var signIn = new Button { Content = "Sign in with the venue's account", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8) };
        signIn.Click += (_, _) =>
        {
            _running?.Dispose();
            _running = null;
            ShowSignIn();
        };
        DockPanel.SetDock(signIn, Dock.Top);
        _page.Content = new DockPanel { Children = { signIn, till } };
        return true;
    }

    private async Task CloseSessionAsync()
    {
        _running?.Dispose();
        _running = null;
        _courier = null;
        _hotkeys?.Dispose();
        _hotkeys = null;
        if (_courierVoice is not null) await _courierVoice.DisposeAsync();
        _courierVoice = null;
        if (_voice is not null) await _voice.DisposeAsync();
        _voice = null;
        _assistant = null;
        if (_notifications is not null) await _notifications.DisposeAsync();
        _notifications = null;
        _businessEnv = null;
        _voiceHost = null;
        _sync?.Dispose();
        _sync = null;
    }

    /// <summary>
    /// The update offer above the pages, as the update controller's state says: checked every
    /// minute, offered while no mode is open (the app is free), installed or put off from here.
    /// </summary>
    private Border UpdateBar()
    {
        var install = new Button { Content = "Install", Margin = new Thickness(4, 0, 4, 0) };
        install.Click += async (_, _) => await _update.InstallAsync(() => _running is null);
        var later = new Button { Content = "Later" };
        later.Click += (_, _) => _update.Later();
        _updateBar.Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _updateText, install, later } };
        DockPanel.SetDock(_updateBar, Dock.Top);
        _update.Changed += () => Window.Dispatcher.BeginInvoke(() =>
        {
            var state = _update.State;
            _updateBar.Visibility = state.Visible ? Visibility.Visible : Visibility.Collapsed;
            _updateText.Text = state.Stage switch
            {
                UpdateStage.Downloading => $"Downloading {state.Version}: {state.Progress:P0}",
                UpdateStage.Failed => $"Update {state.Version} failed ({state.Failure})",
                _ => $"Garvora {state.Version} is available ({state.Stage})",
            };
            install.IsEnabled = later.IsEnabled = state.Stage is UpdateStage.Offered or UpdateStage.Failed;
        });
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += async (_, _) => await _update.TickAsync(free: _running is null);
        timer.Start();
        return _updateBar;
    }

    /// <summary>The modes: title, description and what the card creates and shows.</summary>
    private IEnumerable<(string Id, string Title, string Description, Func<Task<FrameworkElement>> Open)> Modes()
    {
        yield return ("tsd", "Warehouse terminal", "Receiving, moves, picking, stocktake and labels", OpenTsdAsync);
        yield return ("mail", "Mail", "The venue's mailboxes", () => OpenMailAsync());
        yield return ("camera", "Camera", "Record this PC's camera or watch the venue's cameras", OpenCameraAsync);
        yield return ("business", "Back office", "Menu, labels, codes, venues, orders, calls and the account; customers, staff, analytics and more", OpenBusinessAsync);
        yield return ("courier", "Courier", "Orders, the delivery flow, the route map and proof of delivery", OpenCourierAsync);
        yield return ("pos", "Till", "Order taking, the pay page, the hall and waitlist, shifts with the Z report, the orders list and support", OpenPosAsync);
    }

    /// <summary>
    /// The courier console over the signed-in session and the app's sync runtime, with this PC's
    /// GPS; a session that is not a staff login signs in as staff first. A pending courier link
    /// goes to it; Back takes the courier offline and stops it.
    /// </summary>
    private async Task<FrameworkElement> OpenCourierAsync()
    {
        await StartModesAsync();
        var courier = new CourierConsoleView(_auth, _sync!, _layout,
            typeof(AppShell).Assembly.GetName().Version?.ToString() ?? "0");
        if (_courierLink is { } link) courier.OnLaunchArgs(link);
        _courierLink = null;
        _running = _courier = courier;
        UseCourierVoice(courier);
        return courier;
    }

    /// <summary>A courier link opens the courier mode in place of the page shown.</summary>
    private async Task OpenCourierLinkAsync()
    {
        _running?.Dispose();
        _running = null;
        UseCourierVoice(null);
        // A courier that can't open (a failed start) says why in its place, as a mode card does.
        await ShowModeAsync("Courier", OpenCourierAsync);
    }

    /// <summary>
    /// The till over the signed-in session and the app's sync runtime: its classes, its pages and what it runs in the
    /// background (<see cref="PosMode"/>); Back stops them.
    /// </summary>
    private async Task<FrameworkElement> OpenPosAsync()
    {
        await StartModesAsync();
        var pos = await PosMode.OpenAsync(_auth, _layout, _sync!, _http, _update);
        _running = pos;
        return pos;
    }

    /// <summary>The back office over the assistant's BusinessEnv and voice host, its window routes opened by
    /// BusinessRoutePages ("mail" and "tsd" open those modes); Back closes it.</summary>
    private async Task<FrameworkElement> OpenBusinessAsync()
    {
        await StartModesAsync();
        var env = _businessEnv!;
        BusinessMode? business = null;
        IDisposable? terminalRun = null;
        var routes = new BusinessRoutePages(env, _auth, _layout, async id =>
        {
            // The terminal opened before (its scanner on this window) stops when a route opens again.
            terminalRun?.Dispose();
            terminalRun = null;
            _running = business;
            if (id != "tsd") return await OpenMailAsync(id == "mail-settings");
            // The terminal opened inside the back office stops with it.
            var terminal = await OpenTsdAsync();
            var run = terminalRun = _running!;
            var both = new Both(business!, run);
            _running = both;
            // Another route or tab in its place stops it too (unless the back office closed with it).
            terminal.Unloaded += (_, _) =>
            {
                if (_running != both) return;
                run.Dispose();
                terminalRun = null;
                _running = business;
            };
            return terminal;
        });
        business = new BusinessMode(env, _voiceHost!, AccountSetup.ModeFor(_voiceHost!.Selected?.BusinessType) ?? AdminMode.Restaurant,
            routes.OpenAsync, _auth, _layout);
        _running = business;
        return business;
    }

    /// <summary>The camera, recording or viewing, over the signed-in session; stopped by Back.</summary>
    private async Task<FrameworkElement> OpenCameraAsync()
    {
        var camera = new CameraMode(_layout, typeof(AppShell).Assembly.GetName().Version?.ToString() ?? "0",
            await _auth.Sessions.IsSignedInAsync());
        _running = camera;
        return camera;
    }

    /// <summary>
    /// The warehouse terminal: the process-wide runtime over the signed-in session, the operations
    /// with their screen modules, the shell controller with the hardware scanner on this window.
    /// </summary>
    private Task<FrameworkElement> OpenTsdAsync()
    {
        var version = typeof(AppShell).Assembly.GetName().Version?.ToString() ?? "0";
        var runtime = TsdRuntime.Shared(() =>
            new TsdRuntime("tsd", _layout, _auth.Sessions, () => GarvoraLanguage.Current, version));
        var registry = new OperationRegistry();
        TsdUiModules.RegisterAll(registry);
        var controller = new TsdShellController(runtime, new TsdHost(AppName), GarvoraLanguage.Current, registry);
        controller.Hub.AttachHid(Window);
        _running = controller;
        return Task.FromResult<FrameworkElement>(new TsdShellView(controller, new TsdShellViewOptions(ShowPicker)));
    }

    private MailStore NewMailStore() => new(new MailApi(new HttpMailTransport(_auth.Sessions, _http)),
        new MailCache(MailCache.DirectoryFor(_layout), _auth.Secrets),
        new MailTempFiles(MailTempFiles.DefaultRoot(AppName)), new HttpMailBlobTransport(_http));

    /// <summary>Mail over the session's one store (its cache goes when the session ends): the inbox, or its
    /// notification settings; the inbox's menu opens the settings, whose Back returns to the inbox.</summary>
    private async Task<FrameworkElement> OpenMailAsync(bool settings = false)
    {
        var store = _mail ??= NewMailStore();
        var owner = await _auth.Sessions.CurrentOwnerIdAsync() == await _auth.Sessions.CurrentUserSubAsync();
        var host = new ContentControl();
        MailScreen? screen = null;
        void Inbox() => host.Content = screen ??= new MailScreen(store, new MailScreenOptions
        {
            DataDirectory = _layout.Root,
            IsAccountOwner = owner,
            Close = ShowPicker,
            OpenSettings = () => host.Content = new MailSettingsView(store, Inbox),
        });
        if (settings) host.Content = new MailSettingsView(store, Inbox);
        else Inbox();
        // Mail marks the app busy like the other modes, so no update installs while a mail is written.
        _running ??= new Busy();
        return host;
    }

    /// <summary>A mode that runs nothing of its own in the background: it only marks the app busy.</summary>
    private sealed class Busy : IDisposable
    {
        public void Dispose() { }
    }

    private void ShowPicker()
    {
        _running?.Dispose();
        _running = null;
        if (_courier is not null) UseCourierVoice(null);
        _courier = null;
        var cards = new WrapPanel { Margin = new Thickness(24) };
        foreach (var mode in Modes())
        {
            var card = new ModeCard { Title = mode.Title, Description = mode.Description, Margin = new Thickness(8) }
                .TestId("mode-" + mode.Id);
            var open = mode.Open;
            card.Click += async (_, _) =>
            {
                // The modes that run over the assistant's sync runtime and back office wait for its start.
                if (_assistant is { } starting) await Task.WhenAny(starting);
                await ShowModeAsync(mode.Title, open);
            };
            cards.Children.Add(card);
        }
        var account = new AccountDeletionSection(_lifecycle, "app", SignOutAsync)
            { Margin = new Thickness(32, 0, 32, 24) };
        // Signing out clears the session, which starts the window over (SessionChanged).
        var signOut = new Button { Content = SignInStrings.SignOut, Margin = new Thickness(32, 0, 32, 24), HorizontalAlignment = HorizontalAlignment.Left }
            .TestId("sign-out");
        signOut.Click += async (_, _) => await SignOutAsync();
        _page.Content = new ModePickerScaffold
        {
            Brand = AppName,
            Content = new StackPanel { Children = { cards, account, signOut } },
        };
    }

    /// <summary>Sign-out through the notifications, which remove this PC's push registration first.</summary>
    private Task SignOutAsync() => _notifications is { } n ? n.SignOutAsync(() => _auth.Gateway.SignOutAsync()) : _auth.Gateway.SignOutAsync();

    /// <summary>Two running modes stopped together.</summary>
    private sealed class Both(IDisposable outer, IDisposable inner) : IDisposable
    {
        public void Dispose()
        {
            inner.Dispose();
            outer.Dispose();
        }
    }

    /// <summary>A mode opened and shown in its place; one that can't open says why there instead (false).</summary>
    private async Task<bool> ShowModeAsync(string title, Func<Task<FrameworkElement>> open)
    {
        try { Show(title, await open()); }
        catch (Exception ex)
        {
            Show(title, new ErrorBox { Message = ex.Message });
            return false;
        }
        return true;
    }

    private void Show(string title, FrameworkElement view) =>
        _page.Content = new ScreenScaffold { Title = title, BackCommand = Back, Content = view };
}
